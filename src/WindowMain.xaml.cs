/*
 * Main window that lists sync tasks in a grid, starts or stops backups for the selected tasks, and
 * opens the restore view for one task. The Manager is created only in the Loaded handler after
 * logging starts, so the handlers that use the instance rely on that having run. The task editor
 * window is built in the constructor and gets the manager afterwards. Backups run on a separate
 * thread through the static Manager.ExecuteTasks, while the public Disable and Enable methods lock
 * or unlock buttons for the duration of a backup or restore.
 */
using System;
using System.Threading;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Windows.Controls;

namespace Robosync
{
    /// <summary>
    /// Interaktionslogik für WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window
    {
        /// <summary>
        /// Executing assembly's version, shown in the startup log and the About box.
        /// </summary>
        public readonly string AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        private WindowTask wiTask;
        private Manager manager;

        public WindowMain()
        {
            InitializeComponent();
            wiTask = new WindowTask();
        }

        private void WindowLoad(object sender, RoutedEventArgs e)
        {
            Logger.InitLogger();
            Logger.Info("");
            Logger.Info("Start Robosync Version " + AppVersion + " OS " + Environment.OSVersion?.ToString());
            Logger.Info("");
            Logger.Info("Working directory " + Environment.CurrentDirectory);
            // The manager gets both windows, and the task window is handed the manager only after
            // that.
            manager = new Manager(this, wiTask);
            wiTask.SetManager(manager);
        }

        private void StartBackupTask(object sender, RoutedEventArgs e)
        {
            // One button both starts and stops: while a sync runs, the first click requests a
            // stop, and clicks made while it is already stopping do nothing.
            if (manager.isSyncRunning())
            {
                if (!manager.isSyncStopping())
                {
                    manager.setStopTask();
                    Logger.Info("User has stoped running synchronisation. Waiting for stop.");
                    buStart.Content = "Wait stop";
                }
            }
            else
            {
                buStart.Content = "Stop backup";
                // Copies the selection on the UI thread before the worker starts, because WPF
                // controls can't be read from another thread and later selection changes must not
                // alter the running job.
                List<SyncTask> selected = grTasks.SelectedItems.Cast<SyncTask>().ToList<SyncTask>();
                // A separate thread keeps the window responsive during the backup.
                Thread thread = new Thread(() => Manager.ExecuteTasks(selected));
                thread.Start();
            }
        }

        private void OpenRestoreWindow(object sender, RoutedEventArgs e)
        {
            List<SyncTask> selected = grTasks.SelectedItems.Cast<SyncTask>().ToList<SyncTask>();
            // With nothing selected the user is warned and nothing opens; with several rows
            // selected only the first is restored.
            if (selected.Count == 0)
            {
                System.Windows.MessageBox.Show("Please select a task to restore.", "No task selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Open restore window for the selected task
            manager.OpenRestoreWindow(selected[0]);
            e.Handled = true;
        }

        /// <summary>
        /// The start button stays enabled because it acts as the stop button during a backup.
        /// </summary>
        public void DisableElementsForBackup()
        {
            buNew.IsEnabled = false;
            buDelete.IsEnabled = false;
            buStartRestore.IsEnabled = false;
        }

        public void EnableElementsAfterBackup()
        {
            buNew.IsEnabled = true;
            buDelete.IsEnabled = true;
            buStartRestore.IsEnabled = true;
        }

        /// <summary>
        /// The restore button is swapped for its stop button here and swapped back in
        /// EnabeElementsAfterRestore.
        /// </summary>
        public void DisableElementsForRestore()
        {
            buStart.IsEnabled = false;
            buNew.IsEnabled = false;
            buDelete.IsEnabled = false;
            buStartRestore.Visibility = Visibility.Collapsed;
            buStopRestore.Visibility = Visibility.Visible;
        }

        public void EnabeElementsAfterRestore()
        {
            buStart.IsEnabled = true;
            buNew.IsEnabled = true;
            buDelete.IsEnabled = true;
            buStartRestore.Visibility = Visibility.Visible;
            buStopRestore.Visibility = Visibility.Collapsed;
        }

        private void StopRestore(object sender, RoutedEventArgs e)
        {
            // Uses the same stop request as a running backup.
            manager.setStopTask();
        }

        private void CreateTask(object sender, RoutedEventArgs e)
        {
            wiTask.Title = "Create new task";
            Manager.NewTask();
        }

        private void DeleteTask(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when no row is selected and is passed on as is.
            Manager.DeleteTask(grTasks.SelectedIndex);
        }

        private void ShowLogviewer(object sender, RoutedEventArgs e)
        {
            Logger.ViewerShow();
        }

        private void ChangeTask(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Manager.ChangeTask(grTasks.SelectedIndex);
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            Logger.Info("Closed main window");
            
            // Ends the whole process, including hidden windows and any backup thread still
            // running.
            Environment.Exit(0);
        }

        private void ShowAbout(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show(
                "Robosync Version " + AppVersion + "\nCopyright (c) 2021, Jordan Miller\nDustributed under BSD-3 License", 
                "ABOUT", 
                MessageBoxButton.OK);
        }
    }
}
