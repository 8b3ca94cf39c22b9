/*
 * Get-only restore settings, filled once by the constructor and read by Syncer's restore path
 * builders.
 */
using System.Collections.Generic;

namespace Robosync
{
    public class RestoreTask
    {
        /// <summary>
        /// An empty string restores each item to its own original full path.
        /// </summary>
        public string reDest {get;}
        public bool reReplace {get;}
        public List<string> reList {get;}
        public string backupRootPath {get;}
        public string logLevel {get;}
        /// <summary>
        /// When false, restore paths replace syncSourcePath with backupRootPath instead of dropping
        /// colons under the root.
        /// </summary>
        public bool isTypeBackup {get;}
        public string syncSourcePath {get;}
        


        public RestoreTask( string reDest, bool reReplace, List<string> reList, string backupRootPath, bool isTypeBackup, string syncSourcePath, string logLevel)
        {
            this.reDest = reDest;
            this.reReplace = reReplace;
            this.reList = reList;
            this.backupRootPath = backupRootPath;
            this.isTypeBackup = isTypeBackup;
            this.syncSourcePath = syncSourcePath;
            this.logLevel = logLevel;
        }
    }

}
