/*
 * Wraps one connected media device, shared process-wide as a lock-guarded singleton. GetInstance
 * picks the first device whose id contains "android". GetInstance(sources) picks the device named
 * in the first source path, replacing a cached instance bound to a different name. Both reconnect
 * a cached instance that is disconnected but not disposed. Release disconnects while keeping the
 * instance for reuse; DisposeInstance or Dispose frees it, after which the next GetInstance builds
 * a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaDevices;
using Robosync.classes;

namespace Robosync
{
    class MTPDevice : IDisposable
    {
        /// <summary>
        /// Shared by all callers; read and replaced only under lockObj.
        /// </summary>
        private static MTPDevice instance = null;
        private bool disposed = false;
        private string deviceName = null;
        public string DeviceName { get { return deviceName; } }

        private static readonly object lockObj = new object();

        private MediaDevices.MediaDevice device;

        public static MTPDevice GetInstance()
        {
            lock (lockObj)
            {
                // A disposed instance has a null device, so it is replaced rather than
                // reconnected.
                if (instance == null || instance.disposed)
                {
                    instance = new MTPDevice();
                }
                else if (!instance.device.IsConnected)
                {
                    instance.device.Connect(MediaDeviceAccess.GenericRead, MediaDeviceShare.Default, false);
                }
                return instance;
            }
        }

        public static MTPDevice GetInstance(string[] sources)
        {
            lock (lockObj)
            {
                if (sources == null || sources.Length == 0)
                    throw new ArgumentException("MTPDevice.GetInstance: Sources is null or empty.");

                string desiredDeviceName;
                try
                {
                    // The device name is the text between '@' and the first backslash of the first
                    // source; e.g. "MTP@Phone\Card\DCIM" gives "Phone". A source with no '@' makes
                    // the index throw, which is reported as MTPDeviceException.
                    var parts = sources[0].Split('\\');
                    string firstSegment = parts[0];
                    desiredDeviceName = firstSegment.Split('@')[1];
                }
                catch
                {
                    throw new MTPDeviceException("Cannot extract phone name from source: " + sources[0]);
                }

                // Only the name is compared, so two devices with the same friendly name cannot be
                // told apart.
                if (instance != null && !instance.disposed && instance.deviceName == desiredDeviceName)
                {
                    if (!instance.device.IsConnected)
                        instance.device.Connect(MediaDeviceAccess.GenericRead, MediaDeviceShare.Default, false);
                    return instance;
                }

                if (instance != null && !instance.disposed)
                {
                    instance.Dispose();
                }

                instance = new MTPDevice(desiredDeviceName);
                return instance;
            }
        }

        /// <summary>
        /// Disconnect from device but keep the singleton alive for reuse.
        /// Call DisposeInstance() when fully done with MTP operations.
        /// </summary>
        public void Release()
        {
            // Disconnect errors are ignored; the instance stays undisposed, so a later GetInstance
            // reconnects it.
            if (device != null && device.IsConnected)
            {
                try { device.Disconnect(); }
                catch { }
            }
        }

        public static void DisposeInstance()
        {
            lock (lockObj)
            {
                if (instance != null)
                {
                    instance.Dispose();
                    instance = null;
                }
            }
        }

        /// <summary>
        /// Keeps the first device whose id contains "android" in any case and disposes every other
        /// enumerated device. If connecting fails, it disposes the kept device and rethrows the
        /// original exception.
        /// </summary>
        private MTPDevice()
        {
            var devices = MediaDevice.GetDevices().ToList();
            MediaDevice kyocera = null;

            foreach (var d in devices)
            {
                if (kyocera == null && d.DeviceId.IndexOf("android", StringComparison.OrdinalIgnoreCase) >= 0)
                    kyocera = d;
                else
                {
                    try { d.Dispose(); }
                    catch { }
                }
            }

            if (kyocera == null)
            {
                throw new Exception("No smartphone found!");
            }

            device = kyocera;
            deviceName = device.FriendlyName;
            Logger.Info("Found telefon " + device.FriendlyName);

            try { device.Connect(MediaDeviceAccess.GenericRead, MediaDeviceShare.Default, false); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Keeps the first device whose friendly name equals phoneName exactly and disposes the
        /// rest. After connecting it lists the root directories; an empty or failing listing is
        /// taken as a locked phone, and the device is released before MTPDeviceException is thrown.
        /// </summary>
        private MTPDevice(string phoneName)
        {
            var devices = MediaDevice.GetDevices().ToList();
            if (devices.Count == 0)
                throw new MTPDeviceException("No smartphone found!");

            device = null;
            foreach (var d in devices)
            {
                if (device == null && d.FriendlyName == phoneName)
                    device = d;
                else
                {
                    try { d.Dispose(); }
                    catch { }
                }
            }

            if (device == null)
                throw new MTPDeviceException("Phone '" + phoneName + "' not found.");

            deviceName = device.FriendlyName;
            Logger.Info("Found telefon " + device.FriendlyName);

            try
            {
                device.Connect(MediaDeviceAccess.GenericRead, MediaDeviceShare.Default, false);
            }
            catch (Exception e)
            {
                Dispose();
                throw new MTPDeviceException("Cannot connect to '" + phoneName + "'. Access may be locked. " + e.Message);
            }

            try
            {
                var storage = device.GetDirectories("\\");
                if (storage == null || !storage.Any())
                    throw new MTPDeviceException("Phone '" + phoneName + "' is locked. No accessible storage found.");
            }
            catch (MTPDeviceException) { Dispose(); throw; }
            catch (Exception e)
            {
                // Disconnects and releases the device before throwing, since no instance keeps it.
                Dispose();
                throw new MTPDeviceException("Phone '" + phoneName + "' is locked or access denied. " + e.Message);
            }
        }

        /// <summary>
        /// Returns null on any lookup failure instead of throwing, so callers must check the
        /// result.
        /// </summary>
        public MediaDirectoryInfo GetFolder(string path)
        {
            // Strip the leading drive/card segment (e.g. "Card\", "Internal storage\") so that
            // path navigation uses a relative path within the device's storage.
            path = GetRelativePath(path);

            try
            {
                return device.GetDirectoryInfo(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Strips the leading storage-root segment from a full device path,
        /// returning a path relative to internal storage.
        /// e.g. @"Card\Сохранённое интернет видео" → @"Сохранённое интернет видео"
        /// </summary>
        private string GetRelativePath(string fullPath)
        {
            int backslash = fullPath.IndexOf('\\');
            if (backslash != -1)
                return fullPath.Substring(backslash + 1);
            return fullPath;
        }

        /// <summary>
        /// Info objects are fetched one per entry, lazily as the sequence is enumerated, so the
        /// device must still be connected at that point.
        /// </summary>
        public IEnumerable<MediaFileInfo> GetFiles(string path)
        {
            return device.GetFiles(path).Select(f => device.GetFileInfo(f));
        }

        public IEnumerable<MediaDirectoryInfo> GetFolders(string path)
        {
            return device.GetDirectories(path).Select(f => device.GetDirectoryInfo(f));
        }

        /// <summary>
        /// Returns 0 on success and 1 when the file is absent or the download throws; the exception
        /// itself is discarded.
        /// </summary>
        public int SaveCopyFile(string filePath, string destPath)
        {
            if (device.FileExists(filePath))
            {
                try
                {
                    device.DownloadFile(filePath, destPath);
                }
                catch (Exception)
                {
                    return 1; // error
                }
                return 0; // success
            }
            else
            {
                return 1; // error
            }
        }

        /// <summary>
        /// Can be called more than once: the flag is set first, then the device is disconnected,
        /// disposed and nulled with errors ignored, so a constructor that failed part-way can also
        /// call it.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                if (device != null)
                {
                    try { device.Disconnect(); }
                    catch { }
                    try { device.Dispose(); }
                    catch { }
                    device = null;
                }
            }
        }
    }
}
