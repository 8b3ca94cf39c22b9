/*
 * Tests Catalog and Syncer.PrepareSync on real folders under a temporary root that each test
 * instance creates and Dispose deletes. The scan tests fill a catalog with PrepareSync and write
 * it into the destination with SaveToZip. They then build a new Catalog on that destination and
 * check the operation type each item gets on the next scan. The other tests write a catalog zip
 * straight from pipe-separated lines, so parsing, folder deletion and subitem lookup are checked
 * without scanning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Robosync;
using Xunit;

// Manager and Logger keep their state in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CatalogTests : IDisposable
{
    // the default file pattern of Manager.ExecuteTasks
    private const string DefaultExFile = "^NTUSER\\.DAT|^ntuser\\.dat|\\?|\\:|\\<|\\>";
    private readonly string root = Path.Combine(Path.GetTempPath(), "robosync-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    private string MakeDir(string name)
    {
        return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
    }

    private static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    private static string[] Paths(IEnumerable<CatalogItem> items)
    {
        // Sorting ordinally makes the assertions independent of catalog order.
        return items.Select(item => item.fullPath).OrderBy(p => p, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void BackupDetectsNewChangedAndRemovedFilesThroughCatalogZip()
    {
        string src = MakeDir("src"), dest = MakeDir("dest");
        string a = Write(Path.Combine(src, "a.txt"), "aaa");
        string b = Write(Path.Combine(src, "b.txt"), "bb");
        Write(Path.Combine(src, "skip.tmp"), "x");
        string sub = Path.Combine(src, "sub");
        string c = Write(Path.Combine(sub, "c.txt"), "cccc");
        Write(Path.Combine(src, "obj", "d.txt"), "d");
        // ExcludeToRegex turns "obj" into "^obj$", so only a folder named exactly obj is skipped,
        // and d.txt below it never reaches the catalog.
        var reDir = new Regex(Manager.ExcludeToRegex("obj"));
        var reFile = new Regex(DefaultExFile + "|" + Manager.ExcludeToRegex("*.tmp"));
        var syncer = new Syncer();

        var catalog = new Catalog(dest);
        // The catalog itself ends with five Add items (src, sub, a, b and c), so the asserted
        // return value is not the item count.
        Assert.Equal(9, syncer.PrepareSync(new[] { src }, reDir, reFile, catalog, dest, true));
        Assert.Equal(new[] { src, sub }, Paths(catalog.FilterAll(fsType.Directory, operationType.Add)));
        Assert.Equal(new[] { a, b, c }, Paths(catalog.FilterAll(fsType.File, operationType.Add)));
        Assert.Equal(5, catalog.Count());
        catalog.SaveToZip(new[] { src });

        var next = new Catalog(dest);
        Assert.Equal(new[] { src }, next.sources);
        Assert.False(next.isSmartphone);
        // Every item read back from the zip starts as Delete; a later scan that finds it on disk
        // changes that.
        Assert.Equal(5, next.FilterAll(operationType.Delete).Count);

        Write(a, "changed!");
        File.Delete(b);
        Assert.Equal(8, syncer.PrepareSync(new[] { src }, reDir, reFile, next, dest, true));
        // The rewritten a.txt becomes Update, while the removed b.txt, not seen by the scan, keeps
        // Delete from loading.
        Assert.Equal(operationType.Update, next.GetItemByPath(a).optype);
        Assert.Equal(operationType.Delete, next.GetItemByPath(b).optype);
        Assert.Equal(new[] { src, sub, c }, Paths(next.FilterAll(operationType.No)));
    }

    private Catalog LoadCatalog(params string[] lines)
    {
        string dir = MakeDir("bak");
        // A Catalog on an empty folder only supplies the zip path; the joined lines are compressed
        // with Catalog.Zip and written there, and the second Catalog reads them back.
        File.WriteAllBytes(new Catalog(dir).pathToCatalogZip, Catalog.Zip(string.Join(Environment.NewLine, lines)));
        return new Catalog(dir);
    }

    private Catalog LoadTree()
    {
        // C:\Dx\c.txt shares the text prefix C:\D without being inside that folder.
        return LoadCatalog(@"META|SOURCE|C:\D",
            @"C:\D|Directory|t1|t2|0|",
            @"C:\D\a.txt|File|t1|t2|10|",
            @"C:\D\s|Directory|t1|t2|0|",
            @"C:\D\s\b.txt|File|t1|t2|20|",
            @"C:\Dx\c.txt|File|t1|t2|30|");
    }

    [Fact]
    public void CatalogLinesNeedFiveOrSixFields()
    {
        // Five fields suffice: the fifth is read as the length, the uuid defaults to "-" and the
        // item is Delete.
        Catalog catalog = LoadCatalog(@"C:\D\a.txt|File|t1|t2|10");
        CatalogItem item = catalog.GetItemByPath(@"C:\D\a.txt");
        Assert.Equal(10, item.length);
        Assert.Equal("-", item.uuid);
        Assert.Equal(operationType.Delete, item.optype);

        Directory.Delete(Path.Combine(root, "bak"));
        // With four fields loading throws; Assert.Throws demands exactly System.Exception, not a
        // subclass.
        Assert.Throws<Exception>(() => LoadCatalog(@"C:\D\a.txt|File|t1|t2"));
    }

    [Fact]
    public void FailedAddIsDroppedAndFailedUpdateIsRetried()
    {
        string src = MakeDir("src"), dest = MakeDir("dest");
        string x = Write(Path.Combine(src, "x.txt"), "x");
        // This pattern cannot match any folder name, so no folder is excluded.
        var reDir = new Regex("$.^");
        var reFile = new Regex(DefaultExFile);
        var syncer = new Syncer();
        var first = new Catalog(dest);
        syncer.PrepareSync(new[] { src }, reDir, reFile, first, dest, true);
        first.SaveToZip(new[] { src });

        Write(x, "xx");
        string y = Write(Path.Combine(src, "y.txt"), "y");
        var second = new Catalog(dest);
        syncer.PrepareSync(new[] { src }, reDir, reFile, second, dest, true);
        // x was changed and is an Update; y is new and is an Add. Both are marked failed before
        // saving.
        second.GetItemByPath(x).SetOperationFailed();
        second.GetItemByPath(y).SetOperationFailed();
        second.SaveToZip(new[] { src });

        var third = new Catalog(dest);
        Assert.Null(third.GetItemByPath(y));
        CatalogItem retried = third.GetItemByPath(x);
        // The failed Add y is left out, while the failed Update keeps length 0 and both timestamps
        // "0", so the next scan sees x as changed and retries it.
        Assert.Equal(new object[] { 0L, "0", "0" }, new object[] { retried.length, retried.tscreate, retried.tschange });
        Assert.Equal(3, syncer.PrepareSync(new[] { src }, reDir, reFile, third, dest, true));
        Assert.Equal(operationType.Update, retried.optype);
    }

    [Fact]
    public void DeletingAFolderMarksWhatIsBelowItDeleted()
    {
        // Every item is reset to No first, so only the changes made by DeleteItem remain.
        Catalog catalog = LoadTree();
        foreach (CatalogItem item in catalog.GetAllItems())
            item.optype = operationType.No;

        catalog.DeleteItem(@"C:\D");

        // The folder itself becomes Delete, everything under it Deleted, and C:\Dx\c.txt stays No
        // despite the shared prefix.
        Assert.Equal(new[] { @"C:\D" }, Paths(catalog.FilterAll(operationType.Delete)));
        Assert.Equal(new[] { @"C:\D\a.txt", @"C:\D\s", @"C:\D\s\b.txt" }, Paths(catalog.FilterAll(operationType.Deleted)));
        Assert.Equal(operationType.No, catalog.GetItemByPath(@"C:\Dx\c.txt").optype);
    }

    [Fact]
    public void SubitemsOfFileFolderSourcePrefixAndUnknownPath()
    {
        Catalog catalog = LoadTree();

        // A file path yields the file itself, while a folder path yields only what lies below it,
        // without the folder.
        Assert.Equal(new[] { @"C:\D\a.txt" }, Paths(catalog.GetSubitemsReqursive(@"C:\D\a.txt")));
        Assert.Equal(new[] { @"C:\D\a.txt", @"C:\D\s", @"C:\D\s\b.txt" }, Paths(catalog.GetSubitemsReqursive(@"C:\D")));
        // The META line is not an item, so C: matches the five item lines.
        Assert.Equal(5, catalog.GetSubitemsReqursive("C:").Count);
        Assert.Empty(catalog.GetSubitemsReqursive(@"E:\x"));
    }
}
