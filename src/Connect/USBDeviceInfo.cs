/*
 * Holds the device ID of one USB hub entry read through WMI.
 */
namespace EvmeVo.Connect
{
    internal class USBDeviceInfo
    {
        public USBDeviceInfo(string deviceID)
        {
            this.DeviceID = deviceID;
        }
        public string DeviceID { get; private set; }
    }
}
