/*
 * Maps a remote network share for the lifetime of the object through the Windows
 * WNetAddConnection2 and WNetCancelConnection2 calls in mpr.dll. Callers construct it with the
 * share name, call Connect with credentials, and dispose it to drop the connection. Disposing
 * before a successful Connect does nothing.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Robosync
{
    public class ConnectToNetworkShare : IDisposable
    {
        readonly string _networkName;
        protected bool _isConnected;

        /// <summary>
        /// Sequential layout keeps the field order that the native call expects for its resource
        /// description; LocalName stays null, so no drive letter is assigned.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class NetResource
        {
            public ResourceScope Scope;
            public ResourceType ResourceType;
            public ResourceDisplaytype DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        /// <summary>
        /// These values are passed unchanged to the native call, so they must keep their numeric
        /// values.
        /// </summary>
        public enum ResourceScope : int
        {
            Connected = 1,
            GlobalNetwork,
            Remembered,
            Recent,
            Context
        };

        public enum ResourceType : int
        {
            Any = 0,
            Disk = 1,
            Print = 2,
            Reserved = 8,
        }

        public enum ResourceDisplaytype : int
        {
            Generic = 0x0,
            Domain = 0x01,
            Server = 0x02,
            Share = 0x03,
            File = 0x04,
            Group = 0x05,
            Network = 0x06,
            Root = 0x07,
            Shareadmin = 0x08,
            Directory = 0x09,
            Tree = 0x0a,
            Ndscontainer = 0x0b
        }

        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        public ConnectToNetworkShare(string networkName)
        {
            _networkName = networkName;
        }
        public void Connect(string username, string pwd)
        {
            NetworkCredential netCredential = new NetworkCredential(username, pwd);

            var netResource = new NetResource()
            {
                Scope = ResourceScope.GlobalNetwork,
                ResourceType = ResourceType.Disk,
                DisplayType = ResourceDisplaytype.Share,
                RemoteName = _networkName
            };

            var userName = string.IsNullOrEmpty(netCredential.Domain)
                ? netCredential.UserName
                : string.Format(@"{0}\{1}", netCredential.Domain, netCredential.UserName);

            // Flags 0 ask for a connection that is not remembered. Any nonzero result is a Win32
            // error code, turned into Win32Exception, and _isConnected then stays false.
            var result = WNetAddConnection2(netResource, netCredential.Password, userName, 0);

            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result, "Error connecting to remote share");
            }
            _isConnected = true;
        }

        /// <summary>
        /// Cancels only after a successful Connect, and clears the flag so that a second Dispose
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_isConnected)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                _isConnected = false;
            }
        }
        protected virtual void Dispose(bool disposing)
        {
            // Passing force as true cancels the connection even while files on the share are still
            // open.
            WNetCancelConnection2(_networkName, 0, true);
        }
    }
}
