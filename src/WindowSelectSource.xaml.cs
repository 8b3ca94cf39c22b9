/*
 * Folder picker that browses either an MTP phone or the local drives as a lazily loaded tree of
 * FolderNode items and writes the picks into controls owned by the caller. In backup mode every
 * selected path is added to the caller's ListBox; in restore mode only the first goes into its
 * TextBox and the window hides. Each folder node is created with one placeholder child so the tree
 * shows an expander, and expanding it swaps the placeholder for real subfolders. The MTP
 * connection is opened on the first phone load and released only when desktop mode is set. Closing
 * only hides the window, so one instance is reused.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System;
using System.Windows.Media;
using MediaDevices;
using System.Windows.Controls.Primitives;


namespace Robosync {
    /// <summary>
    /// Interaktionslogik für WindowSelectSource.xaml
    /// </summary>
    public partial class WindowSelectSource : Window
    {
        /// <summary>
        /// Source list owned by the caller; backup mode appends to it.
        /// </summary>
        internal ListBox liSources;
        /// <summary>
        /// Caller's text box, passed in as txDest; restore mode overwrites its text.
        /// </summary>
        internal TextBox txSource;
        /// <summary>
        /// Device connection, null until a phone tree is first loaded and reset when desktop mode
        /// is set.
        /// </summary>
        private MTPDevice mtp;
        private bool IsBackupMode = true;
        /// <summary>
        /// Phone mode is the default, so a tree loaded before any SetPhoneMode call shows the
        /// device.
        /// </summary>
        private bool isPhoneMode = true;
        public WindowSelectSource(ListBox liSources, TextBox txDest)
        {
            InitializeComponent();
            this.liSources = liSources;
            this.txSource = txDest;
        }

        public void SetBackupMode(bool mode)
        {
            IsBackupMode = mode;
        }

        public void SetPhoneMode(bool isPhone)
        {
            // Compared before the assignment so a real switch can be told apart from a repeat
            // call.
            bool changed = isPhoneMode != isPhone;
            isPhoneMode = isPhone;
            
            // Reload tree when switching between Phone and Desktop mode
            if (changed || tvSource.Items.Count == 0)
            {
                // An empty tree also triggers a reload, which retries a phone load that failed
                // earlier.
                tvSource.Items.Clear();

                // Clean MTP connection when switching to Desktop mode
                if (!isPhone && mtp != null)
                {
                    // Switching back to phone mode reconnects through LoadPhoneTree because mtp is
                    // null again.
                    mtp.Release();
                    mtp = null;
                }

                LoadTree();
            }
        }

        private void tvSource_Loaded(object sender, RoutedEventArgs e)
        {
            // Load tree after window is loaded
            if (tvSource.Items.Count == 0)
            {
                // Covers the first showing when SetPhoneMode has not already filled the tree.
                LoadTree();
            }
        }

        private void LoadTree()
        {
            if (isPhoneMode)
            {
                LoadPhoneTree();
            }
            else
            {
                LoadLocalTree();
            }
        }

        private void LoadPhoneTree()
        {
            try
            {
                // Get MTPDevice instance if not connected yet
                if (mtp == null)
                {
                    mtp = MTPDevice.GetInstance();
                }
                
                // Create root node for device
                FolderNode rootNode = new FolderNode { Name = mtp.DeviceName, FullPath = null };
                
                // The root node gets its children directly and has no placeholder, so expanding it
                // loads nothing; its null FullPath is never browsed.
                foreach (MediaDirectoryInfo dir in mtp.GetFolders("\\"))
                {
                    FolderNode node = new FolderNode { Name = dir.Name, FullPath = dir.FullName };
                    // Placeholder so the node shows an expander before its folders are read.
                    node.Children.Add(new FolderNode { Name = "Laden..." }); // Dummy
                    rootNode.AddChild(node);
                }
                
                tvSource.Items.Add(rootNode);
            }
            catch (Exception ex)
            {
                // On failure no root is added and the tree stays empty, which lets a later load
                // try again.
                MessageBox.Show("Error: " + ex.Message, "Device connection error");
            }
        }

        private void LoadLocalTree()
        {
            // Create root node for "My Computer"
            FolderNode rootNode = new FolderNode { Name = "Computer", FullPath = null };
            
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                // Drives that are not ready are skipped, since reading their volume label would
                // throw.
                if (drive.IsReady)
                {
                    // Format drive name with volume label if available
                    string driveName = !string.IsNullOrEmpty(drive.VolumeLabel)
                        ? drive.Name + " [" + drive.VolumeLabel + "]"
                        : drive.Name;
                    // A drive "D:\" labelled "Data" is shown as "D:\ [Data]", while FullPath stays
                    // "D:\".
                    FolderNode node = new FolderNode { Name = driveName, FullPath = drive.RootDirectory.FullName };
                    node.Children.Add(new FolderNode { Name = "Laden..." }); // Dummy
                    rootNode.AddChild(node);
                }
            }
            
            tvSource.Items.Add(rootNode);
        }

        private void tvSource_Item_Expanded(object sender, RoutedEventArgs e)
        {
            // OriginalSource may be an element inside the item, so the visual tree is walked up to
            // the TreeViewItem.
            TreeViewItem tvi = FindVisualParent<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (tvi == null) return;

            FolderNode node = tvi.DataContext as FolderNode;
            // Loading happens only while the node reports its placeholder child, so re-expanding
            // keeps the children already loaded.
            if (node == null || !node.HasDummyChild) return;

            // Removes the placeholder first so it does not remain among the real folders.
            node.Children.Clear();

            if (isPhoneMode)
            {
                LoadPhoneSubFolders(node);
            }
            else
            {
                LoadLocalSubFolders(node);
            }

            // Stops bubbling so ancestor items do not handle the same expansion; the early returns
            // above leave it unhandled.
            e.Handled = true;
        }

        private void LoadPhoneSubFolders(FolderNode parentNode)
        {
            try
            {
                foreach (MediaDirectoryInfo dir in mtp.GetFolders(parentNode.FullPath))
                {
                    FolderNode node = new FolderNode { Name = dir.Name, FullPath = dir.FullName };
                    node.Children.Add(new FolderNode { Name = "Laden..." }); // Dummy
                    parentNode.AddChild(node);
                }
            }
            catch (Exception ex)
            {
                // On error the node keeps only the folders added before it, possibly none, and
                // loses its expander.
                Logger.Warn("Error loading subfolders for " + parentNode.FullPath + ": " + ex.Message);
            }
        }

        private void LoadLocalSubFolders(FolderNode parentNode)
        {
            try
            {
                // Throws for folders without read access; those are caught below and left empty.
                string[] directories = Directory.GetDirectories(parentNode.FullPath);
                foreach (string dirPath in directories)
                {
                    DirectoryInfo dir = new DirectoryInfo(dirPath);
                    FolderNode node = new FolderNode { Name = dir.Name, FullPath = dir.FullName };
                    node.Children.Add(new FolderNode { Name = "Laden..." }); // Dummy for lazy loading
                    parentNode.AddChild(node);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Skip directories we don't have access to
            }
            catch (Exception ex)
            {
                Logger.Warn("Error loading subfolders for " + parentNode.FullPath + ": " + ex.Message);
            }
        }



        private void btAddSource_Click(object sender, RoutedEventArgs e)
        {
            if (tvSource.Items.Count == 0) return;
            
            // The tree has a single root, so all selections are collected from the first item.
            FolderNode rootNode = tvSource.Items[0] as FolderNode;
            if (rootNode == null) return;
            
            var selectedPaths = rootNode.GetSelectedPaths();
            if (selectedPaths.Count == 0)
            {
                MessageBox.Show("No folder selected!", "No selection");
                return;
            }
            
            if (IsBackupMode)
            {
                // For backup mode, add all selected paths to source list
                foreach (string path in selectedPaths)
                {
                    string fullPath;
                    if (isPhoneMode)
                    {
                        // The device-relative path is appended straight after the device name,
                        // with no separator added here.
                        fullPath = Catalog.MTP_PREFIX + mtp.DeviceName + path;
                    }
                    else
                    {
                        fullPath = path;
                    }
                    
                    // Check for mixed source types
                    if (liSources.Items.Count > 0)
                    {
                        // The check looks only at the first list entry. Since the mode cannot
                        // change inside the loop, a mismatch stops at the first path and nothing
                        // from this selection is added.
                        bool isFirstMTP = liSources.Items[0].ToString().StartsWith(Catalog.MTP_PREFIX);
                        if (isFirstMTP && !isPhoneMode)
                        {
                            MessageBox.Show("First source is on MTP-Device. All next sources should be on MTP-Device too!", "Wrong source");
                            return;
                        }
                        else if (!isFirstMTP && isPhoneMode)
                        {
                            MessageBox.Show("First source is on IO-Device. All next sources should be on IO-Device too!", "Wrong source");
                            return;
                        }
                    }
                    
                    // Exact string comparison, so paths that differ only in case or a trailing
                    // separator both get added.
                    if (!liSources.Items.Contains(fullPath))
                    {
                        liSources.Items.Add(fullPath);
                    }
                }
            }
            else
            {
                // For restore mode, only first selected path
                string fullPath;
                if (isPhoneMode)
                {
                    // Only the first path returned by GetSelectedPaths is used; the rest are
                    // ignored.
                    fullPath = Catalog.MTP_PREFIX + mtp.DeviceName + selectedPaths[0];
                }
                else
                {
                    fullPath = selectedPaths[0];
                }
                Logger.Info("Path: " + fullPath + ", old:" + txSource.Text);
                txSource.Text = fullPath;
                // Backup mode keeps the window open so more sources can be added.
                Hide();
            }
        }

        private void tvSource_CloseWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Hide();
            // Cancelling the close keeps this instance alive so the caller can show it again.
            e.Cancel = true;
        }

        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // The starting element itself counts; returns null when no ancestor of type T exists.
            while (child != null && !(child is T))
            {
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return child as T;
        }
    }
}
