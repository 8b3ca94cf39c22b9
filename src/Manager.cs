using Robosync.classes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml.Serialization;
using System.Collections.Concurrent;

/*
 * Class Manager main class of Robosync and hold main functions.
 * Load configuration file "cfg\RoboSync.xml" via XML deserialisation
 * Hold all tasks configured by user
 * Create new catalogs
 * Hold instance of class Syncer doing most of work
 * Controlling the restore as subset of sync
 * Update sync status message, count bytes - the side effect of copying.
 * Prevent Windows to standby (and stop own work) if some task is running
 * Collecting some informations about sync process 
 * The class is mostly static to simplify sharing of informations.
 */
namespace Robosync
{
    /// <summary>
    /// Holds its state in static fields, so every Manager instance shares the same configuration,
    /// windows, task and run flags. The constructor must run before any static method, because it
    /// sets the windows, the UI actions, the Syncer and config.
    /// </summary>
    public class Manager
    {
        private static readonly string ConfigFile = @"cfg\RoboSync.xml";
        private static readonly string ConfigFileBackup = @"cfg\RoboSync.bak.xml";
        /// <summary>
        /// Written when the configuration file is missing, so the first start deserializes an empty
        /// Config root instead of failing.
        /// </summary>
        private static readonly string NewConfig = "<?xml version = \"1.0\" encoding=\"utf-8\" ?>\n<Config>\n</Config>";
        private static XmlSerializer serializerConfig = new XmlSerializer(typeof(Config));
        ///// windows are shown and controlled from here /////
        private static WindowRestore wiRestore;
        // Flags passed to prevent windows to standby if task is running
        private const uint ES_CONTINUOUS = 2147483648U;
        /// <summary>
        /// Combined with ES_CONTINUOUS, the request stays in effect until SetThreadExecutionState
        /// is called again with ES_CONTINUOUS alone, as SetEndBackup does.
        /// </summary>
        private const uint ES_SYSTEM_REQUIRED = 1U;
        // loaded configuration file
        public static Config config;
        // references to widgets of UI
        private static WindowMain wiMain;
        private static WindowTask wiTask;
        // objects for connection to network share
        private static ConnectToNetworkShare conNetShare;
        // pattern to exclude unwantet files/folders from sync.
        private static string exFile = "^NTUSER\\.DAT|^ntuser\\.dat|\\?|\\:|\\<|\\>";
        /// <summary>
        /// "$.^" needs a character after the end of input, so it never matches and no directory is
        /// excluded by default.
        /// </summary>
        private static string exDir = "$.^";    // default pattern. It can be modified by user
        // values for update UslabelOnStartButton
        private static long sizeAll, sizeReady;
        /// <summary>
        /// Last reported percent. Compared as a two-decimal string so the UI is only updated when
        /// the shown value changes.
        /// </summary>
        private static float sizeReadyPercent;
        // shortcuts. Are recommended to use async method BeginInvoke() for update elements.
        private static Action actUpdateTableTasks;
        private static Action actSwitchUIForRestore, actSwitchUIAfterRestore;
        private static Action actSwitchUIForBackup, actSwitchUIAfterBackup;
        private static SyncTask currentTask;
        private static Syncer syncer;

        /// <summary>
        /// Execution state is tracked per thread, so the set and the clear must run on the same
        /// thread. ExecuteTasks does both.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /* Open window with finden files on source IO-Device.
         * WIndow is controlled by class WindowRestore.
         * After filling the list with files we are able to restore it.
         */
        public void OpenRestoreWindow(SyncTask syncTask)
        {
            // Must be assigned before UpdateTaskStatus, which writes to currentTask.Status.
            currentTask = syncTask;
            UpdateTaskStatus("Loading catalog");
            Thread.Sleep(50);

            if (wiRestore == null)
                wiRestore = new WindowRestore(this);
            if (wiRestore.IsVisible)
                return;

            // try to find and load catalog with data for source
            if(wiRestore.LoadCatalog(syncTask) == false)
            {
                UpdateTaskStatus("Waiting");
                return;
            }
            
            // Open window, wiRestore hold in this moment the catalog with all files
            wiRestore.Show();
        }
      
        /* Start restoring file and folders form catalog choosed by user */
        public void StartRestoreTask(SyncTask syncTask, Catalog reCatalog, RestoreTask reTask)
        {
            // The restore uses its own log level. It is not reset to default here, unlike
            // SetEndBackup after a backup.
            Logger.SetLoglevel(reTask.logLevel);
            Logger.Info($"Begin restore from {reTask.backupRootPath}, to {reTask.reDest}, replace {reTask.reReplace}, isTypeBackup {reTask.isTypeBackup}");
            Logger.Info("Items to restore " + String.Join(",", reTask.reList.ToArray()));
            currentTask = syncTask;
            
            // Disable some parts of UI
            Application.Current.Dispatcher.BeginInvoke(actSwitchUIForRestore);
            
            // connect to network destination share 
            try {
                // ConnectToShare has already put the error text in the task status. isRunning is
                // not yet set, so only the UI needs restoring.
                conNetShare = ConnectToShare(syncTask);
            } catch {
                Application.Current.Dispatcher.BeginInvoke(actSwitchUIAfterRestore);
                return;
            }

            // Get all files and folders we should restore
            List<CatalogItem> catalogItems = new List<CatalogItem>();
            foreach(string item in reTask.reList)
                catalogItems.AddRange(reCatalog.GetSubitemsReqursive(item));
            // A checked folder is listed with its checked children, so each item is taken once.
            catalogItems = catalogItems.Distinct().ToList();

            isRunning = true;
            isStopping = false;
            sizeReady = 0;
            sizeReadyPercent = 0;
            // Denominator for the percent shown by UpdateSyncStatus.
            sizeAll = catalogItems.Sum(item => item.length);
            int cFiles = catalogItems.Count(item => item.fstype == fsType.File);
            int cFolders = catalogItems.Count(item => item.fstype == fsType.Directory);
            Logger.Info($"Amount files to restore {cFiles} files, folders {cFolders}. Overall size " + BytesToHumanFormat(sizeAll));

            // Detecting what to restore complete, start restoring
            int icErrors = syncer.RestoreDataIODevice(catalogItems, reTask);           
            conNetShare.Dispose();

            // restore end successfully or with errors
            if(isStopping)
            {
                if (icErrors > 0)
                {
                    Logger.Error($"Restoring has been aborted. {icErrors} errors");
                    UpdateTaskStatus($"Restoring has benn aborded. {icErrors} errors");
                }
                else
                {
                    Logger.Info("Restoring has been aborded");
                    UpdateTaskStatus("Restoring has been aborted");
                }
            }
            else if (icErrors > 0)
            {
                Logger.Error($"End restoring with {icErrors} errors.");
                UpdateTaskStatus($"End restoring with {icErrors} errors");
            }
            else
            {
                Logger.Info("End restore successfuly");
                UpdateTaskStatus("End restore successfuly");
            }
            isRunning = false;

            // Application to ready state.
            Application.Current.Dispatcher.BeginInvoke(actSwitchUIAfterRestore);
        }

        public void CancelRestore(object sender, CancelEventArgs e)
        {
            return;
        }

        // shortcuts for status flags. 
        // When some task is running, it will be prevented to standby the Windows
        public static bool isStopping { get; private set; }
        public static bool isRunning { get; private set; }


        /* initialisation before start the Windows application. */
        public Manager(WindowMain wiMain_, WindowTask wiTask_)
        {
            // Widgets aggregated for updating them
            wiMain = wiMain_;
            wiTask = wiTask_;

            // no task is running at the moment.
            isStopping = false;
            isRunning = false;

            // class Syncer will do all file operations and loggings about them
            syncer = new Syncer();

            // define some shortcuts
            actUpdateTableTasks = new Action(() =>
            {
                // Touches WPF controls, so these actions must run through the Dispatcher when
                // called from a worker thread.
                wiMain.grTasks.Items.Refresh();
            });
            actSwitchUIForRestore = new Action(() =>
            {
                wiMain.DisableElementsForRestore();
            });
            actSwitchUIAfterRestore = new Action(() =>
            {
                wiMain.EnabeElementsAfterRestore();
            });
            actSwitchUIForBackup = new Action(() =>
            {
                wiMain.DisableElementsForBackup();
            });
            actSwitchUIAfterBackup = new Action(() =>
            {
                wiMain.EnableElementsAfterBackup();
            });

            // is directory cfg available?
            try
            {
                // "cfg" is relative, so it resolves against the current working directory, not the
                // executable's folder.
                if (!Directory.Exists("cfg"))
                    Directory.CreateDirectory("cfg");
            }
            catch
            {
                System.Windows.MessageBox.Show("Failed create directory \"cfg\" for configuration file.", "Failed create direcory", MessageBoxButton.OK);
                System.Environment.Exit(1);
            }

            // is there configuration file?
            if (!File.Exists(ConfigFile))
            {
                Logger.Info("Create empty configuration file " + ConfigFile);
                File.WriteAllText(ConfigFile, NewConfig);
            }
            
            // try to load the configuration job list
            try
            {
                StreamReader f = new StreamReader(ConfigFile);
                config = (Config)serializerConfig.Deserialize(f);
                for (int i = 0; i < config.Task.Count; i++)
                {
                    // Credentials are decrypted only when both values are stored.
                    if (config.Task[i].AuthPwd != null && config.Task[i].AuthUser != null)
                    {
                        try
                        {
                            // The key is the current Windows user's SID string, the same key
                            // SetCredentials encrypts with. Values stored under another account
                            // cannot be recovered here.
                            config.Task[i].AuthPwdPlain = SecureTools.Decrypt(config.Task[i].AuthPwd, WindowsIdentity.GetCurrent().User.ToString());
                            config.Task[i].AuthUserPlain = SecureTools.Decrypt(config.Task[i].AuthUser, WindowsIdentity.GetCurrent().User.ToString());
                        }
                        catch
                        {
                            // With the plain values null, ConnectToShare skips authentication for
                            // this task.
                            config.Task[i].AuthPwdPlain = null; config.Task[i].AuthUserPlain = null;
                            config.Task[i].AuthPwd = null; config.Task[i].AuthUser = null;
                            Logger.Warn("The task \"" + config.Task[i].Name + "\", ID " + config.Task[i].ID + ". " + "Failed decrypt username and password for network share. You are not author of the task.");
                            MessageBox.Show("Failed get username and password for network share. You are not author of the task.", "Error task " + config.Task[i].Name + ", ID " + config.Task[i].ID, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                f.Close();
            }
            catch
            {
                // Any failure, including a malformed XML, ends the application. The user must
                // remove the file so an empty one is created.
                System.Windows.MessageBox.Show("Error by reading configuration file \n" + ConfigFile + "\n Remove file and start application again.",
                    "Error configuration", MessageBoxButton.OK, MessageBoxImage.Hand);
                Logger.Error("Error by reading configuration file " + ConfigFile + ". Remove file and start application again.");
                System.Environment.Exit(1);
            }
            // Successfully loaded configuration, inform about it
            Logger.Info("Successfully get config from " + ConfigFile);
            // give task list to UI
            wiMain.grTasks.ItemsSource = config.Task;
        }

        /* Method for execution a list of synctask
         * Calling Class Syncer trering for detecting changes and copying data.
         * class Syncer provide amount of bytes to process, what changes other function (callback) in Manager
         * and update prograssbar in UI.
         */
        public static void ExecuteTasks(List<SyncTask> selected)
        {
            // A call made while a run is active returns without doing anything.
            if (isRunning)
                return;

            // Every return below must call SetEndBackup, or standby stays blocked and the UI stays
            // disabled.
            SetStartBackup();  // inform UI about start execution

            // handle taks one by one        
            foreach (SyncTask task in selected)
            {
                // Create list with allready copied destinated objects for reuse them in actual sync
                task.Prepare();
                // Must be set before UpdateTaskStatus, which writes to this task.
                currentTask = task;
                Logger.Info("");
                Logger.Info("Sart task \"" + task.Name + "\" log-level " + task.Loglevel + ".");
                Logger.SetLoglevel(task.Loglevel);
                UpdateTaskStatus("Preparing");

                // set default values
                exFile = "^NTUSER\\.DAT|^ntuser\\.dat|\\?|\\:|\\<|\\>";
                exDir = "$.^";
                // XDir replaces the never-matching default, while XFile is appended to the default
                // file patterns.
                if (task.XDir != "") exDir = ExcludeToRegex(task.XDir);
                if (ExcludeToRegex(task.XFile) != "") exFile += "|" + ExcludeToRegex(task.XFile);

                Logger.Info("Pattern for excluded directories \"" + exDir + "\"");
                Logger.Info("Pattern for excluded files \"" + exFile + "\"");

                Regex regexExFiles;
                // ExcludeToRegex escapes only ".", so other regex characters the user enters can
                // make an invalid pattern. The run then ends for all remaining tasks.
                try
                {
                    regexExFiles = new Regex(exFile);
                }
                catch(Exception err)
                {
                    Logger.Error("Failed use pattern \"Excluded files\" " + err.Message);
                    MessageBox.Show("Failed use pattern \"Excluded files\".", "Invalid exclude pattern", MessageBoxButton.OK);
                    UpdateTaskStatus("Aborted");
                    SetEndBackup();
                    return;
                }
                Regex regexExDir;
                try
                {
                    regexExDir = new Regex(exDir);
                }
                catch (Exception err)
                {
                    Logger.Error("Failed use pattern for \"Excluded directories\" " + err.Message);
                    MessageBox.Show("Failed use pattern \"Excluded directories\".", "Invalid exclude pattern", MessageBoxButton.OK);
                    UpdateTaskStatus("Aborted");
                    SetEndBackup();
                    return;
                }

                // Connect to network destination share
                try
                {
                    // A failed connection ends the whole run. The status already holds the error
                    // message.
                    conNetShare = ConnectToShare(task);
                }catch
                {
                    SetEndBackup();
                    return;
                }

                // Create new destination folder, if it allready exists dont produce error
                if (!Directory.Exists(task.Destination))
                {
                    Logger.Info("Destination folder " + task.Destination + " not found. Try create."); 
                    try
                    {
                        Directory.CreateDirectory(task.Destination);
                        Logger.Info("Succesfully created destination folder " + task.Destination + ".");
                    }
                    catch (Exception err)
                    {
                        Logger.Error("Failed create destination folder " + task.Destination + ". " + err.Message);
                        // A destination that cannot be created skips only this task, unlike the
                        // exceptions below, which end the run.
                        conNetShare.Dispose();
                        UpdateTaskStatus("Error");
                        continue;
                    }
                }

                // After the finally block, timeStart holds the elapsed seconds, e.g. start 1000,
                // end 1042 gives 42.
                long timeStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), timeStop;
                int icErrors = 0;
                try
                {
                    sizeReady = 0;
                    sizeReadyPercent = 0; // to saze traffic for update UI, update just if changed by on percent had been   
                    // Open Catalog. Sync tasks hold its own catalogs about modified destination sources.
                    Catalog catalog = OpenCatalog(currentTask.Destination, task);
                    UpdateTaskStatus("Detecting changes");
                    // build sync.
                    string[] srcArr = SourcesAsArray(task.Source);
                    // PrepareSync() find out changes and give Bytes to transfer back
                    sizeAll = syncer.PrepareSync(srcArr, regexExDir, regexExFiles, catalog, task.Destination, task.CreateStructur);
                    timeStop = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // class Syncer will contact through callback OnUpdateBytesCopied() for accumulate copied bytes
                    if (task.isSourcesOnIODevice)
                    {
                        Logger.Info("End detecting changes. " + $"Catalog contains {catalog.Count()} items. " + "Amount data to transfer " + Manager.BytesToHumanFormat(sizeAll));
                        icErrors = syncer.SyncDataIODevice(task.Destination, catalog);
                    }
                    else
                    {
                        Logger.Info("End detecting changes. " + $"Catalog contains {catalog.Count()} items.");
                        icErrors = syncer.SyncDataMTPDevice(task.Destination, catalog);
                    }
                    // The catalog is saved only when the sync returned normally. An exception
                    // skips this line.
                    catalog.SaveToZip(SourcesAsArray(task.Source));
                } catch (MTPDeviceException x)
                {
                    Logger.Error("Task aborted. " + x.Message);
                    UpdateTaskStatus("Aborded. " + x.Message);
                    break;
                } catch (InvalidOperationException x)
                {
                    // InvalidOperationException is reported as a manual stop.
                    Logger.Warn(x.Message);
                    UpdateTaskStatus("Aborted manual.");
                    break;
                } catch (Exception x)
                {
                    Logger.Error("Task aborted due unknown error. " + x.Message);
                    UpdateTaskStatus("Aborted. Unknow error.");
                    break;
                } finally
                {
                    // Runs on break too, so the MTP device and the share connection are always
                    // released.
                    timeStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timeStart;
                    syncer.DisposeMTPDevice();
                    conNetShare.Dispose();
                }

                // Sync task successfully ended
                if (icErrors > 0)
                {
                    UpdateTaskStatus($"End with {icErrors} errors");
                    Logger.Error($"Task ended with {icErrors} errors. Execution took {timeStart} sec.");
                }
                else
                {
                    UpdateTaskStatus("End successfully");
                    Logger.Info($"Task ended successfully. Execution took {timeStart} sec.");
                }
            }
            // to end execution of all tasks by Windows WM
            SetEndBackup();
        }

        /* Make some preparations at start execution tasks */
        static private void SetStartBackup()
        {
            isStopping = false;
            isRunning = true;
            // prevent windows to standby
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
            // Disable some parts of GUI.
            Application.Current.Dispatcher.BeginInvoke(actSwitchUIForBackup);
        }

        /* Restore some settings at end of execution tasks */
        static private void SetEndBackup()
        {
            // make window to standby possible
            isStopping = false;
            isRunning = false;
            // ES_CONTINUOUS alone clears the system-required request made in SetStartBackup.
            SetThreadExecutionState(ES_CONTINUOUS);
            SetLabelOnStartButton("Start");
            Logger.SetDefaultLogLevel();
            // Enable abortes GUI parts
            Application.Current.Dispatcher.BeginInvoke(actSwitchUIAfterBackup);
        }

        /* create connection to destination share, if path is network-path.
         * Dispose()-method needed finally for engough parallel connections to one network-share.
         */
        static public ConnectToNetworkShare ConnectToShare(SyncTask task)
        {
            // A connection object is built even for local paths, so callers can always call
            // Dispose. Its share path is null when the destination has three or fewer
            // backslash-separated parts.
            ConnectToNetworkShare conNetShare = new ConnectToNetworkShare(extractPathToShare(task.Destination));
            // Authentication is attempted only for non-drive paths that have both plain
            // credentials.
            if (isNetworkShare(task.Destination) && task.AuthUserPlain != null && task.AuthPwdPlain != null)
            {
                try
                {
                    conNetShare.Connect(task.AuthUserPlain, task.AuthPwdPlain);
                    Logger.Info("Successfully authentificated by network-share");
                } catch(Win32Exception err)
                {
                    Logger.Error("Failed authentification or network-share is unreachable.");
                    UpdateTaskStatus(err.Message);
                    // Rethrown so the caller aborts.
                    throw err;
                }
            }
            return conNetShare;
        }

        /* some usefull functions */
        static public string BytesToHumanFormat(long b)
        {
            // Zero and negative values give "0Byte". Decimal division keeps fractions, e.g. 1536
            // gives "1.50KB", with culture-specific separators from "n2".
            if (b < 1)
                return "0Byte";
            if (b < 1024)
                return $"{b}Bytes";
            if (b < 1048576)
                return (b / 1024m).ToString("n2") + "KB";
            if (b < 1073741824)
                return (b / 1048576m).ToString("n2") + "MB";

            return (b / 1073741824m).ToString("n2") + "GB";
        }
        static private Catalog OpenCatalog(string catalogPath, SyncTask task)
        {
            // Create catalog object.
            Catalog catalog = new Catalog(catalogPath);
            // Is there a valid catalog in destination ?
            try
            {
                // Everything directly under catalogPath is removed, folders recursively. A failure
                // part-way is rethrown, and what was already deleted stays deleted.
                if (!File.Exists(catalog.pathToCatalogZip))
                {
                    Logger.Warn("Catalog not found. Remove unknow data in destination folder.");
                    UpdateTaskStatus("Clean up destination in " + catalogPath);
                    DirectoryInfo destination = new DirectoryInfo(catalogPath);
                    foreach (FileInfo f in destination.GetFiles())
                    {
                        Logger.Warn("Delete unknown file " + f.FullName);
                        f.Delete();
                    }
                    foreach (DirectoryInfo d in destination.GetDirectories())
                    {
                        Logger.Warn("Delete unknow folder " + d.FullName);
                        d.Delete(true);
                    }
                    // return empty catalog
                }
                else { Logger.Info("Successfully open catalog " + catalog.pathToCatalogZip); }
            }
            catch (Exception err)
            {
                Logger.Error("Error occured by deleting unknow data in destination folder. " + err.Message);
                throw err;
            }
            return catalog;
        }

        /// <summary>
        /// Keeps the order of the configured sources.
        /// </summary>
        static private string[] SourcesAsArray(List<SourceItem> sources)
        {
            string[] srcs = new string[sources.Count];
            for (int i = 0; i < sources.Count; i++)
                srcs[i] = sources[i].Path;
            return srcs;
        }

        static private void SetLabelOnStartButton(string newLabel)
        {
            // Null or empty labels are ignored, so the button never goes blank.
            if (newLabel is null)
                return;
            if (newLabel == "")
                return;
            Action act = new Action(() =>
            {
                wiMain.buStart.Content = newLabel;
            });
            Application.Current.Dispatcher.BeginInvoke(act);
        }
        /// <summary>
        /// Called with the bytes of each copy step. Example: sizeAll 200 and sizeReady 50 gives
        /// 25.00%. Zero or negative byte counts are ignored.
        /// </summary>
        static public void UpdateSyncStatus(long bytes)
        {
            if (bytes < 1)
                return;
            sizeReady += bytes;
            float sizeNew = (float)sizeReady / sizeAll * 100;
            // set just new if value changed
            if (sizeNew.ToString("n2") != sizeReadyPercent.ToString("n2"))
                UpdateTaskStatus("Copy ready " + sizeNew.ToString("n2") + "%");
            sizeReadyPercent = sizeNew;
        }

        static public void UpdateTaskStatus(string msg)
        {
            // Must not be called before currentTask is set. The table refresh is queued, so it may
            // appear after this returns.
            currentTask.Status = msg;
            Application.Current.Dispatcher.BeginInvoke(actUpdateTableTasks);
        }

        /* function to control dialog task for swich GUI into normal backup mode or dynamic sync mode */
        static public void setBackupMode()
        {
            // Both mode switches do nothing until the constructor has stored the task window.
            if (wiTask == null)
                return;
            // Backup and sync controls are mutually exclusive. The inactive block is dimmed to 30
            // % opacity.
            wiTask.rbModeSync.IsChecked = false;
            wiTask.txSource.IsEnabled = false;
            wiTask.btSourceSyncBrowse.IsEnabled = false;
            wiTask.blockSync.Opacity = .30;
            wiTask.cbBackupTelefon.IsEnabled = true;

            wiTask.rbModeBackup.IsChecked = true;
            wiTask.liSource.IsEnabled = true;
            wiTask.btSourceBackupBrowse.IsEnabled = true;
            wiTask.btSourceBackupRemove.IsEnabled = true;
            wiTask.blockBackup.Opacity = 1;
        }
        static public void setSyncMode()
        {
            if (wiTask == null)
                return;
            wiTask.rbModeSync.IsChecked = true;
            wiTask.txSource.IsEnabled = true;
            wiTask.btSourceSyncBrowse.IsEnabled = true;
            wiTask.blockSync.Opacity = 1;
            wiTask.cbBackupTelefon.IsEnabled = false;

            wiTask.rbModeBackup.IsChecked = false;
            wiTask.liSource.IsEnabled = false;
            wiTask.btSourceBackupBrowse.IsEnabled = false;
            wiTask.btSourceBackupRemove.IsEnabled = false;
            wiTask.blockBackup.Opacity = .30;
        }

        /* Methods are invoced from button in UI */
        static public void NewTask()
        {
            wiTask.Title = "Create new task";
            // An empty ID tells SaveTask to create a new task instead of changing one.
            wiTask.txID.Text = "";
            wiTask.txName.Text = "";
            wiTask.txDest.Text = "";
            wiTask.txXDir.Text = "";
            wiTask.txXFile.Text = "";
            wiTask.cbLoglevel.SelectedIndex = Logger.loglevelIndex["INFO"];
            wiTask.btSave.IsEnabled = false;
            wiTask.liSource.Items.Clear();
            
            wiTask.txUsername.Text = "";
            wiTask.txPwd.Text = "";

            wiTask.cbBackupTelefon.IsChecked = false;
            setBackupMode();
            wiTask.btSave.IsEnabled = true;
            wiTask.btCopy.IsEnabled = false;
            wiTask.Show();
        }
        static public void ChangeTask(int index)
        {
            SyncTask task = config.Task[index];
            // Same preparation as before a run. It is called before the task's fields are read
            // into the window.
            task.Prepare();
            
            wiTask.Title = "Change Task";
            wiTask.txID.Text = task.ID.ToString();
            wiTask.txName.Text = task.Name;
            wiTask.txDest.Text = task.Destination;
            wiTask.txUsername.Text = task.AuthUserPlain;
            wiTask.txPwd.Text = task.AuthPwdPlain;
            wiTask.txXDir.Text = task.XDir;
            wiTask.txXFile.Text = task.XFile;
            if (Logger.loglevelIndex.ContainsKey(task.Loglevel))
                wiTask.cbLoglevel.SelectedIndex = Logger.loglevelIndex[task.Loglevel];
            else
                wiTask.cbLoglevel.SelectedIndex = Logger.loglevelIndex["INFO"];

            // Checked when the sources are not on a file-system device, which selects the MTP path
            // in ExecuteTasks.
            wiTask.cbBackupTelefon.IsChecked = ! task.isSourcesOnIODevice;  // this is normal backup mode without CreateStructur

            wiTask.liSource.Items.Clear();
            wiTask.txSource.Text = "";
            if (task.CreateStructur)
            {
                for(int i = 0; i < task.Source.Count; i++)
                {
                    wiTask.liSource.Items.Add(task.Source[i].Path);
                }
                setBackupMode();
                // The checkbox can only be changed while the backup source list is empty.
                wiTask.cbBackupTelefon.IsEnabled = task.Source.Count == 0; // normal backup mode, dynamic sync should stand off 
            }
            else
            {
                if (task.Source.Count > 0)
                    wiTask.txSource.Text = task.Source[0].Path;
                setSyncMode();
            }

            wiTask.btSave.IsEnabled = true;
            wiTask.btCopy.IsEnabled = true;
            wiTask.ShowDialog();

        }
        static public void DeleteTask(int index)
        {
            // The index matches the grid row because the grid's ItemsSource is config.Task.
            int taskId = config.Task[index].ID;
            var ret = MessageBox.Show("Detele task ID " + taskId, "Delete task", MessageBoxButton.OKCancel);
            if (ret == MessageBoxResult.OK)
            {
                config.Task.RemoveAt(index);
                Logger.Info("Deleted task ID " + taskId);
                SaveConfig();
            }
        }
        static public void SaveTask()
        {
            if (!isTaskValid())
                return;

            // get sources
            List<SourceItem> src = new List<SourceItem>();
            // IsChecked is bool?, so it is compared to true.
            if(wiTask.rbModeBackup.IsChecked == true)
            {
                for (int i = 0; i < wiTask.liSource.Items.Count; i++)
                {
                    try
                    {
                        // An entry whose SourceItem construction throws is left out without
                        // notice.
                        SourceItem si = new SourceItem(wiTask.liSource.Items[i].ToString());
                        src.Add(si);
                    }
                    catch { continue; }
                }
            }
            else
            {
                SourceItem si = new SourceItem(wiTask.txSource.Text);
                src.Add(si);
            }
            // If wiTask.txID is empty, this is user wish to creat new task.
            SyncTask task;
            if (wiTask.txID.Text == "")
            {
                int id = GetNextTaskID();
                task = new SyncTask(id, wiTask.txName.Text,
                    src, wiTask.txDest.Text,
                    ((bool)wiTask.rbModeBackup.IsChecked), wiTask.txXDir.Text, wiTask.txXFile.Text,
                    wiTask.cbLoglevel.Text);
                config.Task.Add(task);
                Logger.Info("Created new task ID " + id);
            }
            else
            {
                // user wish to change existing task
                task = config.Task[wiMain.grTasks.SelectedIndex];
                task.Name = wiTask.txName.Text;
                task.Source = src;
                task.Destination = wiTask.txDest.Text;
                task.CreateStructur = (bool)wiTask.rbModeBackup.IsChecked;
                task.XDir = wiTask.txXDir.Text;
                task.XFile = wiTask.txXFile.Text;
                task.Status = "Waiting";
                task.Loglevel = wiTask.cbLoglevel.Text;
                Logger.Info("Save task ID " + task.ID.ToString());
            }
            // credentials for network share, for a new task as for a changed one
            SetCredentials(task);
            // Persists first, then refreshes the grid, which does not track changes to the list by
            // itself.
            SaveConfig();
            wiMain.grTasks.Items.Refresh();
            wiTask.Hide();
        }
        static public void CopyTask()
        {
            if (!isTaskValid())
                return;
            // get sources
            int id = GetNextTaskID();
            List<SourceItem> src = new List<SourceItem>();
            SyncTask newTask;
            if (wiTask.rbModeBackup.IsChecked == true)
            {
                for (int i = 0; i < wiTask.liSource.Items.Count; i++)
                {
                    SourceItem si = new SourceItem(wiTask.liSource.Items[i].ToString());
                    src.Add(si);
                }
            }
            else
            {
                SourceItem si = new SourceItem(wiTask.txSource.Text);
                src.Add(si);
            }
            // The copy is built from the current form values, with " Copy!" appended to the name.
            newTask = new SyncTask(id, wiTask.txName.Text + " Copy!",
                src, wiTask.txDest.Text,
                ((bool)wiTask.rbModeBackup.IsChecked), wiTask.txXDir.Text, wiTask.txXFile.Text,
                wiTask.cbLoglevel.Text);
            SetCredentials(newTask);

            config.Task.Add(newTask);
            // txID is still filled, so SaveTask also writes the form into the selected task and
            // then saves the whole config, including the copy.
            SaveTask();     // Save config, refresh Result-Last-Result-Status and mute window

            wiMain.grTasks.Items.Refresh();     
            wiTask.Hide();
        }
        
        /* take the network share credentials from the task window, stored encrypted for the current user */
        static private void SetCredentials(SyncTask task)
        {
            // Empty fields are encrypted too. After this, AuthUser and AuthPwd are never null, and
            // ConnectToShare will try to authenticate for network destinations.
            task.AuthUser = SecureTools.Encrypt(wiTask.txUsername.Text, WindowsIdentity.GetCurrent().User.ToString());
            task.AuthPwd = SecureTools.Encrypt(wiTask.txPwd.Text, WindowsIdentity.GetCurrent().User.ToString());
            task.AuthUserPlain = wiTask.txUsername.Text;
            task.AuthPwdPlain = wiTask.txPwd.Text;
        }

        /* save the configuration by old configuration structure.
         * Older configuration is named configfile.bak
         */
        static private void SaveConfig()
        {
            // Order is: delete the old backup, move the current file to backup, then write a new
            // file. If a step fails, later steps are skipped.
            try
            {
                if (File.Exists(ConfigFileBackup))
                    File.Delete(ConfigFileBackup);

            } catch(Exception err)
            {
                Logger.Error("Failed delete old configuration backup file " + ConfigFileBackup);
                Logger.Error(err.ToString());
                MessageBox.Show("Failed delete old configuration\nbackup file " + ConfigFileBackup, "Failed delete backup configuration", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // preserve last configuration
            try
            {
                File.Move(ConfigFile, ConfigFileBackup);
            } catch(Exception err)
            {
                Logger.Error("Failed move configuration file " + ConfigFile + " to backup " + ConfigFileBackup);
                Logger.Error(err.ToString());
                MessageBox.Show("Failed move configuration file " + ConfigFile + "\n to backup " + ConfigFileBackup, "Failed backup configuration", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // save actual configuration
            try
            {
                // OpenWrite does not truncate, but the file is new here because the old one was
                // just moved. If serialization fails, only the backup holds the previous
                // configuration.
                FileStream f = File.OpenWrite(ConfigFile);
                serializerConfig.Serialize(f, Manager.config);
                f.Close();
            } catch (Exception err)
            {
                Logger.Error("Failed save configuration to file" + ConfigFile);
                Logger.Error(err.ToString());
                MessageBox.Show("Failed save configuration to file\n" + ConfigFile, "Failed save configuration", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
        }
        
        static private int GetNextTaskID()
        {
            // IDs are one more than the last task's, e.g. last ID 7 gives 8. Deleting the last
            // task lets its ID be handed out again.
            if (config.Task.Count == 0)
                return 0;

            int id = config.Task[config.Task.Count - 1].ID + 1;
            Logger.Info("New task ID" + id);
            return id;
        }
        static private string extractPathToShare(string pathFull)
        {
            // Example: \\host\share\dir splits into "", "", "host", "share", "dir" and gives
            // \\host\share. D:\Backup gives null.
            string[] snippets = pathFull.Split(new string[] { @"\" }, StringSplitOptions.None);
            if (snippets.Length > 3)
                return @"\\" + snippets[2] + @"\" + snippets[3];
            else
                return null;
        }

        public bool isSyncRunning()
        {
            return isRunning;
        }
        public bool isSyncStopping()
        {
            return isStopping;
        }
        /// <summary>
        /// Only raises the flag. The running restore or sync must check it to stop.
        /// </summary>
        public void setStopTask()
        {
            // try stop current backup process.
            isStopping = true;
        }

        static private bool isNetworkShare(string path)
        {
            // Anything not starting with a drive letter, colon and backslash counts as a network
            // path, including relative paths.
            Regex rxLetterDrive = new Regex(@"^[A-Za-z]:\\");
            return !rxLetterDrive.IsMatch(path);
        }

        /* input check */
        static private bool isTaskValid()
        {
            // The length limits are inclusive, so 5 and 50 characters are accepted.
            if ((wiTask.txName.Text.Length < 5) || (wiTask.txName.Text.Length > 50))
            {
                MessageBox.Show("Name of task should be between 5 and 50 characters.", "Invalid name of task", MessageBoxButton.OK);
                return false;
            }
            if (wiTask.txDest.Text == "")
            {
                MessageBox.Show("Empty destination", "Invalid destination", MessageBoxButton.OK);
                return false;
            }
            if (((bool)wiTask.rbModeBackup.IsChecked) && (wiTask.liSource.Items.Count == 0))
            {
                MessageBox.Show("For backup need at least one source.", "Missing source", MessageBoxButton.OK);
                return false;
            }
            if (((bool)wiTask.rbModeSync.IsChecked) && (wiTask.txSource.Text == ""))
            {
                MessageBox.Show("For synchronisation need source.", "Missing source", MessageBoxButton.OK);
                return false;
            }
            return true;
        }

        /* convert entered pattern into regex */
        static public string ExcludeToRegex(string exclude)
        {
            // Example: "*.tmp|Thumbs.db" gives ".+\.tmp$|^Thumbs\.db$". "*" becomes ".+", so
            // "*.tmp" does not match ".tmp" alone. An empty input returns an empty string.
            string regex = "";
            if (exclude.Length == 0)
                return regex;

            List<string> words = new List<string>(exclude.Split(new char[] { '|' })); // Split pattern at separator "|"
            string newItem;
            // handle every word
            foreach (string item in words)
            {
                if (item == "") continue;
                newItem = item.Trim();
                if (!newItem.StartsWith(@"*"))
                    newItem = "^" + newItem;
                if (!newItem.EndsWith(@"*"))
                    newItem += "$";
                newItem = newItem.Replace(@".", "\\.");
                newItem = newItem.Replace(@"*", @".+");
                if (regex.Length != 0)
                    regex += "|";
                regex += newItem;
            }
            // crop separator from end
            if (regex.LastIndexOf("|") == (regex.Length - 1))
                regex = regex.Remove(regex.Length - 1);

            return regex;
        }

    }
}
