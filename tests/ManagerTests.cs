/*
 * Tests Manager's static helpers, the XML form of Config and SyncTask, and SyncTask.Prepare; each
 * test builds its input in memory.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Robosync;
using Xunit;

public class ManagerTests
{
    [Fact]
    public void ExcludeTextBecomesAnchoredRegex()
    {
        Assert.Equal("", Manager.ExcludeToRegex(""));
        Assert.Equal("^obj$", Manager.ExcludeToRegex("obj"));
        // A leading * becomes .+ without a start anchor, a trailing * becomes .+ after ^, and the
        // dot is escaped.
        Assert.Equal(".+\\.tmp$|^bin.+", Manager.ExcludeToRegex("*.tmp|bin*"));
        // Spaces around entries are trimmed and empty entries dropped.
        Assert.Equal("^a$|^b$", Manager.ExcludeToRegex(" a || b |"));
    }

    [Fact]
    public void BytesAreShownInTheLargestFittingUnit()
    {
        Assert.Equal("0Byte", Manager.BytesToHumanFormat(0));
        Assert.Equal("1023Bytes", Manager.BytesToHumanFormat(1023));
        // 1536 / 1024 = 1.5; the expected text is built with ToString("n2") because the number
        // format follows the current culture.
        Assert.Equal(1.5m.ToString("n2") + "KB", Manager.BytesToHumanFormat(1536));
        Assert.Equal(3m.ToString("n2") + "MB", Manager.BytesToHumanFormat(3 * 1048576));
        // 5L keeps the product a long; 5 * 1073741824 would overflow int.
        Assert.Equal(5m.ToString("n2") + "GB", Manager.BytesToHumanFormat(5L * 1073741824));
    }

    [Fact]
    public void ConfigRoundTripsWithoutPlainCredentials()
    {
        var task = new SyncTask(3, "Daily backup", new List<SourceItem> { new SourceItem(@"C:\Data") },
            @"\\nas\share\bak", true, "obj", "*.tmp", "DEBUG");
        task.AuthUser = "encrypted-user";
        task.AuthPwd = "encrypted-pwd";
        task.AuthUserPlain = "alice";
        task.AuthPwdPlain = "secret";
        var config = new Config();
        config.Task.Add(task);
        var serializer = new XmlSerializer(typeof(Config));

        var xml = new StringWriter();
        serializer.Serialize(xml, config);
        // The plain fields are XmlIgnore, so only the encrypted values reach the XML.
        Assert.DoesNotContain("alice", xml.ToString());
        Assert.DoesNotContain("secret", xml.ToString());

        SyncTask loaded = ((Config)serializer.Deserialize(new StringReader(xml.ToString()))).Task[0];
        // Status is XmlIgnore too; the loaded task gets "Waiting" from the parameterless
        // constructor.
        Assert.Equal(new object[] { 3, "Daily backup", @"C:\Data", @"\\nas\share\bak", true, "obj", "*.tmp", "DEBUG", "encrypted-user", "encrypted-pwd", "Waiting" },
            new object[] { loaded.ID, loaded.Name, loaded.Source[0].Path, loaded.Destination, loaded.CreateStructur, loaded.XDir, loaded.XFile, loaded.Loglevel, loaded.AuthUser, loaded.AuthPwd, loaded.Status });
        Assert.Null(loaded.AuthPwdPlain);

        // the file Manager writes on first start
        var empty = (Config)serializer.Deserialize(new StringReader("<?xml version = \"1.0\" encoding=\"utf-8\" ?>\n<Config>\n</Config>"));
        // A Config with no Task elements still gets an empty list.
        Assert.Empty(empty.Task);
    }

    [Fact]
    public void PrepareTellsPhoneSourcesFromFolders()
    {
        var phone = new SyncTask(1, "Phone photos", new List<SourceItem> { new SourceItem(@"MTP@Pixel\Card\DCIM") }, @"D:\Bak", true, "", "", "INFO");
        var disk = new SyncTask(2, "Documents", new List<SourceItem> { new SourceItem(@"C:\Docs") }, @"D:\Bak", true, "", "", "INFO");

        phone.Prepare();
        disk.Prepare();

        // A source starting with Catalog.MTP_PREFIX makes Prepare set the flag false.
        Assert.False(phone.isSourcesOnIODevice);
        Assert.True(disk.isSourcesOnIODevice);
    }
}
