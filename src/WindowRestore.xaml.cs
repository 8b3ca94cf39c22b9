/*
 * Lets the user pick items from a backup catalog and start restoring them. LoadCatalog connects to
 * the task's share, checks the backup folder, reads its Catalog and builds a TreeNode tree under a
 * root named "Backup". Each checkbox change then adds or removes that node's relative path in
 * lbSources. StartRestore packs that list and the form values into a RestoreTask and hands it to
 * the Manager on a new thread. Closing only hides the window, so LoadCatalog must run again before
 * the next use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Robosync
{
	/// <summary>
	/// Interaktionslogik für WindowRestore.xaml
	/// </summary>
	public partial class WindowRestore : Window
	{
		private Manager manager;

		public ObservableCollection<TreeNode> TreeNodes { get; private set; }
		private const string RootNodeName = "Backup";

		private Catalog reCatalog;
		public TreeNode treeRoot;

		private SyncTask syncTask;

		public WindowRestore(Manager mgr)
		{
			this.manager = mgr;
			InitializeComponent();
		}

		private void WindowLoad(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
		}

		public bool LoadCatalog(SyncTask syncTask)
		{
			this.syncTask = syncTask;
			try
			{
				// Any connection failure returns false without showing a message.
				Manager.ConnectToShare(syncTask);
			}
			catch
			{
				return false;
			}

			if (System.IO.Directory.Exists(syncTask.Destination) == false)
			{
				MessageBox.Show("Backup folder " + syncTask.Destination + " not found", "Backup folder not found", MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}

			try
			{
				reCatalog = new Catalog(syncTask.Destination);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error reading catalog: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			// Catalogs flagged as smartphone backups are refused before any tree is built.
			if (true == reCatalog.isSmartphone)
			{
				MessageBox.Show("Restore to smartphone is not availabel in this version", "Stop", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			// The window is reused, so the previous tree and choice go first.
			treeView.Items.Clear();
			lbSources.Items.Clear();
			treeRoot = BuildTree(reCatalog.GetAllItems());
			treeView.Items.Add(treeRoot);

			return true;
		}

		private void StartRestore(object sender, RoutedEventArgs e)
		{
			List<string> sourceList = lbSources.Items.Cast<string>().ToList();

			// Passes the first entry of the catalog's sources, together with the destination text,
			// replace flag and log level chosen in the form.
			RestoreTask reTask = new RestoreTask(txDest.Text, (bool)cbReplace.IsChecked, sourceList,
					syncTask.Destination, syncTask.CreateStructur, reCatalog.sources[0], cbLoglevel.Text);

			// The restore runs on its own STA thread, so this window can hide at once and the UI
			// thread does not wait for Manager.StartRestoreTask.
			Thread thread = new Thread(() => { manager.StartRestoreTask(syncTask, reCatalog, reTask); });
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();

			this.Hide();
			e.Handled = true;
		}

		public TreeNode BuildTree(IEnumerable<CatalogItem> allItems)
		{
			// Root-Node mit Namen Backup erstellen
			TreeNode Root = new TreeNode { Name = RootNodeName };

			foreach (CatalogItem item in allItems)
			{
				// Empty segments from leading or doubled backslashes are skipped below, so
				// "\html\css\style.css" becomes Backup > html > css > style.css. Items that share
				// a prefix reuse the nodes found by name.
				string[] parts = item.fullPath.Split('\\'); // z.B. html, assets, css, style.css

				TreeNode current = Root;
				foreach (string part in parts)
				{
					if (string.IsNullOrEmpty(part))
					{
						continue;
					}
					// Suche, ob der Knoten schon vorhanden ist
					var node = current.Children.FirstOrDefault(x => x.Name == part);
					if (node == null)
					{
						node = new TreeNode { Name = part, Parent = current };
						// Only nodes below the root subscribe, so the root's own path "Backup",
						// which is too short for the prefix strip in OnTreeNodeChanged, never
						// reaches that handler.
						node.NodeChanged += this.OnTreeNodeChanged;
						current.Children.Add(node);
					}

					current = node;
				}
			}

			return Root;
		}

		private void OnTreeNodeChanged(object sender, NodeChangedEventArgs e)
		{
			// Strips the leading root prefix only, so "Backup\html\css" becomes "html\css".
			var input = e.FullPath.Substring(RootNodeName.Length + 1);

			// A checked node adds its path, and an unchecked or indeterminate one removes one
			// matching entry. Checking a folder also raises NodeChanged for each descendant whose
			// state changes, so those paths are listed as well.
			if (e.isSelected == null || e.isSelected == false)
			{
				lbSources.Items.Remove(input);
			}
			else
			{
				lbSources.Items.Add(input);
			}
		}

		private void BrowseDestination_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();

			if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				txDest.Text = folderBrowserDialog.SelectedPath;
			}
		}

		private void SwitchTargetToOriginal(object sender, RoutedEventArgs e)
		{
			// The handler can run before spNewTarget has been assigned, and it then leaves early.
			if (spNewTarget == null)
			{
				return;
			}
			spNewTarget.IsEnabled = false;
			txDest.Text = "";
		}

		private void SwitchTargetToNew(object sender, RoutedEventArgs e)
		{
			// With no destination yet, a folder must be picked; cancelling switches the radio
			// buttons back to the original target.
			if (txDest.Text.Length < 1)
			{
				var dialog = new System.Windows.Forms.FolderBrowserDialog();
				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					txDest.Text = dialog.SelectedPath;
				}
				else
				{
					// kein Ziel gewählt dann zurück
					rbTargetNew.IsChecked = false;
					rbTargetOriginal.IsChecked = true;
					return;
				}
			}
			if (spNewTarget == null)
			{
				return;
			}
			spNewTarget.IsEnabled = true;
		}

		/// <summary>
		/// Cancels the close and hides the window instead, dropping the catalog, task and tree.
		/// lbSources is cleared by the next LoadCatalog.
		/// </summary>
		private void CloseWindow(object sender, CancelEventArgs e)
		{
			reCatalog = null;
			syncTask = null;
			treeView.Items.Clear();
			Manager.UpdateTaskStatus("Waiting");
			this.Hide();
			e.Cancel = true;
		}


	}

}
