/*
 * Keeps a catalog of backed-up files and folders as CatalogItem records, each holding a path,
 * type, timestamps, length, an optional device id and a pending operation. The Catalog constructor
 * loads the previous catalog from catalog.zip in a given directory and marks every loaded item for
 * deletion. Callers then add new items, update or re-mark existing ones, and mark removals.
 * SaveToZip writes every item not marked Delete or Deleted back into the zip, after META source
 * lines. Items are stored as '|'-separated lines inside a single zip entry, so the layout produced
 * by CatalogItem.ToString must stay in step with the parser in the Catalog constructor.
 */
using MediaDevices;
using NLog;
using Robosync.classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Robosync
{
    /// <summary>
    /// One catalog record; optype says what the current run intends for it, and SaveToZip keeps
    /// only records whose optype is neither Delete nor Deleted.
    /// </summary>
    public class CatalogItem
    {
        public string fullPath;
        public fsType fstype;
        /// <summary>
        /// Timestamps are strings in the current culture's general "G" format, to whole seconds, or
        /// "0" when unknown, and IsEqual compares them as strings.
        /// </summary>
        public string tscreate;
        public string tschange;
        public long length;
        public operationType optype;
        public string uuid;// used only for MTP media

        public CatalogItem(FileInfo fi, operationType operation)
        {
            fullPath = fi.FullName;
            fstype = fsType.File;
            tscreate = fi.CreationTime.ToString("G");
            tschange = fi.LastWriteTime.ToString("G");
            length = fi.Length;
            optype = operation; // new File
        }
        public CatalogItem(DirectoryInfo di, operationType operation)
        {
            fullPath = di.FullName;
            fstype = fsType.Directory;
            tscreate = di.CreationTime.ToString("G");
            tschange = di.LastWriteTime.ToString("G");
            length = 0;
            optype = operation;
        }

        /// <summary>
        /// Builds an item from the parsed fields of a catalog line. Length is parsed only for
        /// files, so a non-numeric length on a File line throws FormatException. A type matching
        /// neither File nor Directory gives Unknow with length 0.
        /// </summary>
        public CatalogItem(string ofpath, string type, string create, string change, string length, string uuid, operationType optype)
        {
            this.fullPath = ofpath;
            this.length = 0;
            if (type == fsType.File.ToString())
            {
                this.fstype = fsType.File;
                this.length = long.Parse(length);
            }
            else if (type == fsType.Directory.ToString())
            {
                this.fstype = fsType.Directory;
                this.length = 0;
            }
            else
            {
                this.fstype = fsType.Unknow;
                this.length = 0;
            }
            this.tscreate = create;
            this.tschange = change;
            this.uuid = uuid;
            this.optype = optype;
        }
        /// <summary>
        /// Device entries carry no timestamps or length: both timestamps are "0" and length is 0,
        /// so comparison relies on the persistent unique id instead.
        /// </summary>
        public CatalogItem(MediaDirectoryInfo mdFolder)
        {
            this.fullPath = mdFolder.FullName;
            fstype = fsType.Directory;
            tschange = "0";
            tscreate = "0";
            this.length = 0;
            this.uuid = mdFolder.PersistentUniqueId;
            optype = operationType.No;
        }
        public CatalogItem(MediaFileInfo mdFile)
        {
            this.fullPath = mdFile.FullName;
            this.fstype = fsType.File;
            this.tschange = "0";
            this.tscreate = "0";
            this.length = 0;
            this.uuid = mdFile.PersistentUniqueId;
            this.optype = operationType.No;
        }

        /// <summary>
        /// Matches only when length, last-write time and creation time all equal the stored values
        /// after "G" formatting. For example, a file rewritten within the same second with
        /// unchanged length still counts as equal.
        /// </summary>
        public bool IsEqual(FileInfo fi)
        {
            if (fi == null) return false;
            if (length == fi.Length)
            {
                if (tschange == fi.LastWriteTime.ToString("G"))
                {
                    if (tscreate == fi.CreationTime.ToString("G")) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Only for media devices
        /// </summary>
        public bool IsEqual(MediaFileInfo fi)
        {
            if (fi == null) return false;
            // Equality here rests on the device's persistent id alone; size and timestamps are not
            // consulted.
            if (this.uuid == fi.PersistentUniqueId) return true;
            return false;
        }

        public void Update(FileInfo fi)
        {
            length = fi.Length;
            tscreate = fi.CreationTime.ToString("G");
            tschange = fi.LastWriteTime.ToString("G");
            optype = operationType.Update;
        }
        public void Update(MediaFileInfo fi)
        {
            this.uuid = fi.PersistentUniqueId;
            optype = operationType.Update;
        }
        /// <summary>
        /// Sets only length and change time; creation time is left as it was.
        /// </summary>
        public void Update(int length, string change)
        {
            this.length = length;
            tschange = change;
            optype = operationType.Update;
        }
        /// <summary>
        /// Refreshes the timestamps only; unlike the file overloads, it leaves optype unchanged.
        /// </summary>
        public void Update(DirectoryInfo di)
        {
            tscreate = di.CreationTime.ToString("G");
            tschange = di.LastWriteTime.ToString("G");
        }

        /// <summary>
        /// Rolls back a failed operation. A failed Add becomes Delete, so SaveToZip omits the item
        /// entirely. A failed Update becomes No but keeps length 0 and both timestamps "0", so the
        /// saved line no longer matches the real file and IsEqual(FileInfo) reports it as changed
        /// next time.
        /// </summary>
        public void SetOperationFailed()
        {
            this.length = 0;
            this.tscreate = "0";
            this.tschange = "0";
            if (this.optype == operationType.Add) // Add(Copy) FAILED
            {
                this.optype = operationType.Delete; // Add(Delete) that catalog containe not
            }
            else // Update
            {
                this.optype = operationType.No; // Do nothing, because catalog do not contain information about this file
            }
        }
        /// <summary>
        /// Produces the six-field line path|type|create|change|length|uuid that the Catalog
        /// constructor parses back; a null uuid yields an empty last field, e.g.
        /// "C:\a.txt|File|...|120|".
        /// </summary>
        public override string ToString()
        {
            return fullPath + Catalog.CSV_SPR + fstype + Catalog.CSV_SPR + tscreate + Catalog.CSV_SPR + tschange + Catalog.CSV_SPR + length + Catalog.CSV_SPR + uuid;
        }
    }

    public class Catalog
    {
        /// <summary>
        /// Field separator used both when writing and when parsing catalog lines.
        /// </summary>
        internal static readonly char CSV_SPR = '|';
        internal static readonly string FS_SPR = @"\";
        internal static readonly string META = @"META";
        internal static readonly string SOURCE = @"SOURCE";
        internal static readonly string NEW_LINE = Environment.NewLine;
        internal static readonly string CATALOG_FILE = @"catalog.csv";
        internal static readonly string CATALOG_ZIP = @"catalog.zip";

        /// <summary>
        /// Prefix that marks a source as a media device; a stored source beginning with it sets
        /// isSmartphone when the catalog is loaded.
        /// </summary>
        internal static readonly string MTP_PREFIX = "MTP@";

        /// <summary>
        /// Matches a 36-character run of hex digits and hyphens in braces at the very end of a
        /// string, capturing the run in group 1.
        /// </summary>
        internal static Regex regUUID = new Regex(@"\{([0-9a-fA-F\-]{36})\}$");

        /// <summary>
        /// All items, loaded and new, in insertion order; every lookup is a linear scan by exact
        /// path.
        /// </summary>
        private List<CatalogItem> db;
        public string pathToCatalogZip { get; private set; }
        public List<string> sources { get;}
        public bool isSmartphone {get;private set;}

        /// <param name="catalogDir">Directory, that contain catalog.csv file</param>
        public Catalog(string catalogDir)
        {
            if (!Directory.Exists(catalogDir))
            {
                throw new Exception("Directory for catalog " + catalogDir + " not found.");
            }
            db = new List<CatalogItem>();
            sources = new List<string>();

            // Trailing backslashes are trimmed so the joined path has one separator, e.g.
            // "D:\bak\" gives "D:\bak\catalog.zip".
            catalogDir = catalogDir.TrimEnd(Catalog.FS_SPR.ToCharArray());
            pathToCatalogZip = catalogDir + Catalog.FS_SPR + Catalog.CATALOG_ZIP;

            if (File.Exists(pathToCatalogZip))
            {
                byte[] prevFile;
                try
                {
                    prevFile = File.ReadAllBytes(pathToCatalogZip);
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed read catalog " + pathToCatalogZip + " " + ex.Message);
                }
                string filecontent = Unzip(prevFile);
                // Lines are split on Environment.NewLine, the same terminator SaveToZip appends,
                // so the empty piece after the last line is skipped by the empty check below.
                foreach (string line in filecontent.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
                {
                    // META lines hold saved sources as META|SOURCE|path; with several sources,
                    // isSmartphone reflects the last one read.
                    if(line.StartsWith(Catalog.META))
                    {
                        string[] pair = line.Split(Catalog.CSV_SPR);
                        if(pair.Length > 1 && pair[1].Equals(Catalog.SOURCE))
                        {
                            sources.Add(pair[2]);
                            this.isSmartphone = pair[2].StartsWith(Catalog.MTP_PREFIX);
                        }
                    }
                    else if (!string.IsNullOrEmpty(line))
                    {
                        string[] sl = line.Split(Catalog.CSV_SPR);
                        // Five fields mean a line without uuid, which is stored as "-"; six fields
                        // include it. Every loaded item starts as Delete, so unless this run
                        // re-marks it, it is dropped from the next saved catalog.
                        if (sl.Length == 5) // no UUID
                        {
                            CatalogItem ci = new CatalogItem(sl[0], sl[1], sl[2], sl[3], sl[4], "-", operationType.Delete);
                            db.Add(ci);
                        }
                        else if (sl.Length == 6) // with UUID
                        {
                            CatalogItem ci = new CatalogItem(sl[0], sl[1], sl[2], sl[3], sl[4], sl[5], operationType.Delete);
                            db.Add(ci);
                        }
                        else
                        {
                            throw new Exception("Bad format in catalog. Delete backup and create fully new backup.");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The AddItem overloads append without checking for an existing item at the same path, so
        /// adding a path that was already loaded leaves two records for it.
        /// </summary>
        public void AddItem(FileInfo fi)
        {
            CatalogItem ci = new CatalogItem(fi, operationType.Add);
            db.Add(ci);
        }
        public void AddItem(MediaDirectoryInfo mdFolder)
        {
            CatalogItem ci = new CatalogItem(mdFolder);
            // The media constructors set optype to No, so it is overwritten here with Add.
            ci.optype = operationType.Add;
            db.Add(ci);
        }
        public void AddItem(MediaFileInfo mdFile)
        {
            CatalogItem ci = new CatalogItem(mdFile);
            ci.optype = operationType.Add;
            db.Add(ci);
        }
        public void AddItem(DirectoryInfo di)
        {
            CatalogItem ci = new CatalogItem(di, operationType.Add);
            db.Add(ci);
        }
        public void AddItem(CatalogItem ci)
        {
            // Changes the passed item's optype and stores that same instance.
            ci.optype = operationType.Add;
            db.Add(ci);
        }

        /// <summary>
        /// Make delete Item (and nested items for Folders) 
        /// All deleted Item been add into xmake new baclup version
        /// </summary>
        public void DeleteItem(string fullname)
        {
            CatalogItem ci = GetItemByPath(fullname);
            if (ci == null) return;
            DeleteItem(ci);
        }

        /// <summary>
        /// The item itself becomes Delete. For a directory, every item whose path starts with the
        /// directory path plus a backslash becomes Deleted, and SaveToZip omits both. The trailing
        /// backslash keeps a sibling such as "C:\data2" from matching "C:\data".
        /// </summary>
        public void DeleteItem(CatalogItem itemtodelete)
        {
            if (itemtodelete == null) return; // Item was not founded and mark for delete
            itemtodelete.optype = operationType.Delete; // mark Item for delete, because removed from new version backup
            if (itemtodelete.fstype != fsType.Directory) return;
            // it is folder, should be deleted all nested files and folders
			string prefix = itemtodelete.fullPath + FS_SPR;
            List<CatalogItem> nested = this.db.FindAll(item => item.fullPath.StartsWith(prefix));
            foreach (CatalogItem ci in nested)
            {
                ci.optype = operationType.Deleted; // mark Item as deleted
            }
        }
        /// <summary>
        /// Find an item into catalog by fullname, including nested items
        /// </summary>
        public CatalogItem GetItemByPath(string fullname)
        {
            // Exact, case-sensitive match on fullPath; returns the first item when duplicates
            // exist, or null when none matches.
            return this.db.Find(item => item.fullPath.Equals(fullname));
        }
        /// <summary>
        /// Returns a new list, but it shares the item instances, so changing their fields changes
        /// the catalog.
        /// </summary>
        public List<CatalogItem> FilterAll(fsType type, operationType operation)
        {
            return this.db.FindAll(item => (item.fstype == type && item.optype == operation));
        }
        public List<CatalogItem> FilterAll(operationType operation)
        {
            return this.db.FindAll(item => (item.optype == operation));
        }

        /// <summary>
        /// Returns a file item on its own, or every item below a directory path, not including the
        /// directory item itself. An unknown path yields an empty list unless some saved source
        /// starts with it, in which case the prefix scan still runs; e.g. "D:\photos" returns items
        /// starting "D:\photos\".
        /// </summary>
        public List<CatalogItem> GetSubitemsReqursive(string parentPath)
        {
            CatalogItem ci = GetItemByPath(parentPath);
            if(ci != null && ci.fstype == fsType.File)
            {
                return new List<CatalogItem>() { ci };
            }
            if(ci == null)
            {
                if (!this.sources.Any(item => item.StartsWith(parentPath)))
                {
                    return new List<CatalogItem>();
                }
            }
            parentPath += FS_SPR;
            return this.db.FindAll(item => item.fullPath.StartsWith(parentPath));
        }
        
        public IEnumerable<CatalogItem> GetAllItems()
        {
            return this.db.AsEnumerable();
        }
        public int Count()
        {
            return this.db.Count();
        }

        /// <summary>
        /// Writes the given sources as META lines, which replace those loaded, and leaves out items
        /// marked Delete or Deleted; lines of three characters or fewer are skipped.
        /// </summary>
        public void SaveToZip(string[] newsources)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < newsources.Length; i++)
            {
                sb.Append(Catalog.META + Catalog.CSV_SPR + Catalog.SOURCE + Catalog.CSV_SPR + newsources[i] + Catalog.NEW_LINE);
            }
            
            foreach (CatalogItem ci in this.db)
            {
                if (ci.optype != operationType.Delete && ci.optype != operationType.Deleted)
                {
                    string line = ci.ToString();
                    if (line.Length > 3)
                    {
                        sb.Append(line + Catalog.NEW_LINE);
                    }
                }
            }
            // The zip is always built, but it is written to disk only when
            // Defaults.ENABLE_SIMULATE_IO is -1.
            byte[] catalogZip = Catalog.Zip(sb.ToString());

            if (Defaults.ENABLE_SIMULATE_IO > -1) return; // exit from method simulaete IO

            try
            {
                // FileMode.Create truncates any existing catalog.zip, so the previous catalog is
                // replaced as a whole.
                using (var fs = new FileStream(this.pathToCatalogZip, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(catalogZip, 0, catalogZip.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception by saving catalog to " + this.pathToCatalogZip + " ." + ex.Message);
                throw new Exception("Exception by saving catalog. " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the text as a single catalog.csv entry. The archive is opened with leaveOpen true
        /// and disposed before ToArray: the zip's central directory is written only on dispose, and
        /// the memory stream must stay usable afterwards.
        /// </summary>
        public static byte[] Zip(string stringToZip)
        {
            using (var outStream = new MemoryStream())
            {
                using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
                {
                    var fileInArchive = archive.CreateEntry(Catalog.CATALOG_FILE);
                    using (var entryStream = fileInArchive.Open())
                    using (var streamWriter = new StreamWriter(entryStream))
                    {
                        streamWriter.Write(stringToZip);
                    }
                }
                return outStream.ToArray();
            }
        }
        /// <summary>
        /// Reads only the first entry and decodes it as UTF-8, matching the default encoding of the
        /// StreamWriter used by Zip; an archive with no entries returns null.
        /// </summary>
        public static string Unzip(byte[] zippedData)
        {
            using (var outStream = new MemoryStream(zippedData))
            {
                using (var archive = new ZipArchive(outStream))
                {
                    var fileInArchive = archive.Entries.FirstOrDefault();
                    if (fileInArchive != null)
                    {
                        using (var entryStream = fileInArchive.Open())
                        using (var mem = new MemoryStream())
                        {
                            entryStream.CopyTo(mem);
                            byte[] content = mem.ToArray();
                            return Encoding.UTF8.GetString(content);
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }
    }
}
