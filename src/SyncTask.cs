using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Robosync
{
    /// <summary>
    /// One backup or sync task of the config file. The main window's grid shows its public
    /// properties, so the credentials are fields.
    /// </summary>
    public class SyncTask
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public List<SourceItem> Source { get; set; }
        public string Destination { get; set; }
        /// <summary>
        /// True: backup keeping the full source paths; false: sync of one source.
        /// </summary>
        public bool CreateStructur { get; set; }
        public string XDir { get; set; }
        public string XFile { get; set; }
        public string Loglevel { get; set; }
        [XmlIgnore]
        public string Status { get; set; }

        // encrypted by SecureTools
        public string AuthUser;
        public string AuthPwd;
        [XmlIgnore]
        public string AuthUserPlain;
        [XmlIgnore]
        public string AuthPwdPlain;
        /// <summary>
        /// False when the sources are phone folders; set by Prepare().
        /// </summary>
        [XmlIgnore]
        public bool isSourcesOnIODevice;

        // for XmlSerializer
        public SyncTask()
        {
            Source = new List<SourceItem>();
            Status = "Waiting";
        }

        public SyncTask(int id, string name, List<SourceItem> source, string destination, bool createStructur, string xDir, string xFile, string loglevel) : this()
        {
            ID = id;
            Name = name;
            Source = source;
            Destination = destination;
            CreateStructur = createStructur;
            XDir = xDir;
            XFile = xFile;
            Loglevel = loglevel;
        }

        public void Prepare()
        {
            isSourcesOnIODevice = !Source.Any(item => item.Path.StartsWith(Catalog.MTP_PREFIX));
        }
    }
}
