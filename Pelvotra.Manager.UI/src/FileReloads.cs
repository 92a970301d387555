using System;
using System.Collections.Generic;

namespace Pelvotra.Manager.UI
{
    /// <summary>
    /// The files last chosen for reloading, by extension, for T23 devices and for Pocket devices,
    /// and the uploads that wait for a device, by IMEI.
    /// </summary>
    public class FileReloads
    {
        private static readonly FileReloads _instance = new FileReloads();

        private readonly Dictionary<string, Dictionary<string, string>> _pendingUploads = new Dictionary<string, Dictionary<string, string>>();

        private FileReloads()
        {
            FileHistory = new Dictionary<string, string>();
            FileHistoryPocket = new Dictionary<string, string>();
        }

        public static FileReloads Instance
        {
            get { return _instance; }
        }

        public Dictionary<String, String> FileHistory { get; private set; }

        public Dictionary<String, String> FileHistoryPocket { get; private set; }

        public void AddFileHistory(string extension, string filePath)
        {
            FileHistory[extension] = filePath;
        }

        public void AddFileHistoryPocket(string extension, string filePath)
        {
            FileHistoryPocket[extension] = filePath;
        }

        public void RemoveFileHistory(string extension)
        {
            FileHistory.Remove(extension);
        }

        public void RemoveFileHistoryPocket(string extension)
        {
            FileHistoryPocket.Remove(extension);
        }

        /// <summary>
        /// Keeps the files to upload to the device with the given IMEI, by extension.
        /// </summary>
        public void AddPendingUpload(string imei, Dictionary<string, string> files)
        {
            _pendingUploads[imei ?? ""] = files;
        }

        /// <summary>
        /// Takes the files waiting for the device with the given IMEI; none when nothing waits.
        /// </summary>
        public Dictionary<string, string> TakePendingUpload(string imei)
        {
            Dictionary<string, string> files;
            if (_pendingUploads.TryGetValue(imei ?? "", out files))
            {
                _pendingUploads.Remove(imei ?? "");
                return files;
            }
            return new Dictionary<string, string>();
        }
    }
}
