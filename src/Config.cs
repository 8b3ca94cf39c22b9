/*
 * XML root named Config whose SyncTask items are serialized as repeated Task elements.
 */
using System;
using System.Collections.ObjectModel;

namespace Robosync
{
    [Serializable()]
    [System.Xml.Serialization.XmlRoot("Config")]
    public class Config
    {
        [System.Xml.Serialization.XmlElement(ElementName = "Task")]        
        public ObservableCollection<SyncTask> Task { get; set; }

        public Config()
        {
            // Starts empty, so a new Config never has a null Task list.
            Task = new ObservableCollection<SyncTask>();
        }
        
    }
}
