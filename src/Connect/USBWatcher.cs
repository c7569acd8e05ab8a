/*
 * Uses WMI to list USB hubs by device ID and to report device arrival and removal. GetUSBDevices
 * runs a single Win32_USBHub query. StartWatcher starts two Win32_DeviceChangeEvent watchers and
 * passes their events to the caller's handlers; StopWatcher stops them.
 */
using System.Collections.Generic;
using System.Management;

namespace EvmeVo.Connect
{
    internal class USBWatcher
    {
        private ManagementEventWatcher _connectWatcher;
        private ManagementEventWatcher _removeWatcher;
        public List<USBDeviceInfo> GetUSBDevices()
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

            // The searcher is disposed right after Get, while the returned collection is
            // enumerated and disposed later.
            var collection = default(ManagementObjectCollection);
            using (var searcher = new ManagementObjectSearcher("Select * From Win32_USBHub"))
                collection = searcher.Get();

            foreach (var device in collection)
            {
                devices.Add(new USBDeviceInfo(
                (string)device.GetPropertyValue("DeviceID"))
                );
            }

            collection.Dispose();
            return devices;
        }
        public void StartWatcher(EventArrivedEventHandler insertedEvent, EventArrivedEventHandler removedEvent)
        {
            // In Win32_DeviceChangeEvent, EventType 2 is device arrival and 3 is device removal.
            WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
            _connectWatcher = new ManagementEventWatcher(insertQuery);
            _connectWatcher.EventArrived += insertedEvent;
            _connectWatcher.Start();


            WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
            _removeWatcher = new ManagementEventWatcher(removeQuery);
            _removeWatcher.EventArrived += removedEvent;
            _removeWatcher.Start();
        }
        public void StopWatcher()
        {
            // StartWatcher must have run first, because the connect watcher is used without a null
            // check.
            _connectWatcher.Stop();
            _removeWatcher?.Stop();
        }
    }
}
