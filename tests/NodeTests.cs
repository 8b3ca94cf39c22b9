/*
 * Tests the checkbox logic of FolderNode and TreeNode trees built in memory: checking a folder
 * checks its children, and mixed children leave parents indeterminate (null). GetSelectedPaths and
 * the NodeChanged event report the result.
 */
using System.Collections.Generic;
using Robosync;
using Xunit;

public class NodeTests
{
    private static FolderNode Folder(FolderNode parent, string name)
    {
        // The root has no FullPath, so its children's paths are just their names, as in "A" and
        // "B\d".
        var node = new FolderNode { Name = name, FullPath = parent?.FullPath == null ? name : parent.FullPath + "\\" + name };
        parent?.AddChild(node);
        return node;
    }

    [Fact]
    public void CheckingAFolderNodeChecksItsChildrenAndMixedMakesParentIndeterminate()
    {
        var root = new FolderNode { Name = "Computer" };
        FolderNode a = Folder(root, "A"), ab = Folder(a, "b"), ac = Folder(a, "c");

        a.IsChecked = true;
        Assert.True(ab.IsChecked);
        Assert.True(ac.IsChecked);

        ac.IsChecked = false;
        // With one child checked and one not, a becomes null, and so does root above it.
        Assert.Null(a.IsChecked);
        Assert.Null(root.IsChecked);
    }

    [Fact]
    public void SelectedPathsAreTheTopMostCheckedFoldersWithoutPlaceholders()
    {
        var root = new FolderNode { Name = "Computer" };
        FolderNode a = Folder(root, "A"), b = Folder(root, "B");
        Folder(a, "b");
        Folder(a, "c");
        FolderNode bd = Folder(b, "d");
        Folder(b, "e");
        var placeholder = new FolderNode { Name = "Laden..." };
        // The placeholder is added to Children directly, not through AddChild.
        bd.Children.Add(placeholder);

        a.IsChecked = true;
        bd.IsChecked = true;

        Assert.False(placeholder.IsChecked);
        // A is reported without its checked children; under B only d is checked, so B itself is
        // not listed.
        Assert.Equal(new[] { "A", "B\\d" }, root.GetSelectedPaths());
    }

    [Fact]
    public void TreeNodeReportsPathAndStateAndCheckingAFolderChecksItsChildren()
    {
        var root = new TreeNode { Name = "Backup" };
        var events = new List<(string, bool?)>();
        TreeNode Add(TreeNode parent, string name)
        {
            var node = new TreeNode { Name = name, Parent = parent };
            node.NodeChanged += (s, e) => events.Add((e.FullPath, e.isSelected));
            parent.Children.Add(node);
            return node;
        }
        TreeNode data = Add(Add(root, "C:"), "Data"), file = Add(data, "a.txt"), other = Add(data, "b.txt");

        file.IsChecked = true;
        // Event paths start with the root's name.
        Assert.Contains((@"Backup\C:\Data\a.txt", (bool?)true), events);
        Assert.Null(data.IsChecked);

        other.IsChecked = true;
        Assert.True(data.IsChecked);

        data.IsChecked = false;
        Assert.False(file.IsChecked);
        events.Clear();
        data.IsChecked = true;
        Assert.True(file.IsChecked);
        // Checking a folder raises the child's event first and the folder's own event last.
        Assert.Equal((@"Backup\C:\Data\a.txt", (bool?)true), events[0]);
        Assert.Equal((@"Backup\C:\Data", (bool?)true), events[events.Count - 1]);
    }
}
