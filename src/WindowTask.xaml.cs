/*
 * Runs a WPF window for editing a task. It lets the user pick a destination folder and opens one
 * shared source-selection window that fills this window's source list. It passes mode switches and
 * save or copy actions to static Manager calls. The phone checkbox is enabled only while the
 * source list is empty. Closing hides the window instead of destroying it, so its state and the
 * source window survive later reuse.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Robosync
{
    public partial class WindowTask : Window
    {
        /// <summary>
        /// Set through SetManager; the radio handlers do nothing while it is null, although they
        /// call static Manager members.
        /// </summary>
        private Manager manager;
        private WindowSelectSource wiSource;

        public WindowTask()
        {
            InitializeComponent();
        }

        private void WindowLoad(object sender, RoutedEventArgs e)
        {
            // Created once on load, so the Browse handlers depend on WindowLoad having run first.
            this.wiSource = new WindowSelectSource(this.liSource, this.txSource);
            ((INotifyCollectionChanged)this.liSource.Items).CollectionChanged += this.liSource_CollectionChanged;
        }

        private void liSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Example: adding the first source disables the phone checkbox, and removing the last
            // one enables it again.
            this.cbBackupTelefon.IsEnabled = this.liSource.Items.Count == 0;
        }

        public void SetManager(Manager manager)
        {
            this.manager = manager;
        }

        #region Buttons
        private void BrowseDestination(object sender, RoutedEventArgs e)
        {
            var dlgFile = new System.Windows.Forms.FolderBrowserDialog();

            if (dlgFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.txDest.Text = dlgFile.SelectedPath;
            }
        }

        private void BrowseSourceSync(object sender, RoutedEventArgs e)
        {
            // Backup and phone flags are pushed before each Show, so the reused source window
            // matches the current radio and checkbox state.
            if (this.rbModeBackup.IsChecked.GetValueOrDefault())
                this.wiSource.SetBackupMode(true);
            else this.wiSource.SetBackupMode(false);

            this.wiSource.SetPhoneMode(this.cbBackupTelefon.IsChecked.GetValueOrDefault());

            this.wiSource.Show();
        }

        private void BrowseSourceBackup(object sender, RoutedEventArgs e)
        {
            if (this.rbModeBackup.IsChecked.GetValueOrDefault())
                this.wiSource.SetBackupMode(true);
            else this.wiSource.SetBackupMode(false);

            this.wiSource.SetPhoneMode(this.cbBackupTelefon.IsChecked.GetValueOrDefault());
            this.wiSource.Show();
        }

        private void rbModeBackupEnable(object sender, RoutedEventArgs e)
        {
            if (this.manager != null)
                Manager.setBackupMode();
        }

        private void rbModeSyncEnable(object sender, RoutedEventArgs e)
        {
            if (this.manager != null)
                Manager.setSyncMode();
        }

        private void SourceBackupRemoveItem(object sender, RoutedEventArgs e)
        {
            Logger.Info("Remove item from source. Index " + this.liSource.SelectedIndex.ToString());
            // SelectedIndex is -1 when nothing is selected, so the log line is written even when
            // nothing is removed.
            if (this.liSource.SelectedIndex != -1)
                this.liSource.Items.RemoveAt(this.liSource.SelectedIndex);
        }

        private void TaskSave(object sender, RoutedEventArgs e)
        {
            Manager.SaveTask();
        }

        private void TaskCopy(object sender, RoutedEventArgs e)
        {
            Manager.CopyTask();
        }

        // Close window
        private void CloseWindow(object sender, CancelEventArgs e)
        {
            Hide();
            // Cancelling the close keeps the window object usable for the next Show; hiding alone
            // would not stop it from closing.
            e.Cancel = true;
        }
        #endregion
    }
}
