/*
 * Reads and sets the display backlight level through the WMI classes WmiMonitorBrightness and
 * WmiMonitorBrightnessMethods in root\wmi. The constructor takes CurrentBrightness from the first
 * instance as both DefaultLevel and NowLevel. SetBrightness records the new level and calls
 * WmiSetBrightness on each instance.
 */
using System.Management;

namespace EvmeVo.Extension
{
    public class BrightnessController
    {
        public bool IsEnabled;
        public int DefaultLevel;
        public int NowLevel;
        
        public BrightnessController()
        {
            ManagementClass monitorBrightness = new ManagementClass(@"root\wmi", "WmiMonitorBrightness", null);

            // Determines the current brightness level
            try {
                // With no instances the loop body never runs and IsEnabled stays false; a
                // ManagementException also leaves it false.
                foreach (ManagementObject m in monitorBrightness.GetInstances())
                {
                    DefaultLevel = int.Parse(m["CurrentBrightness"].ToString());
                    NowLevel = DefaultLevel;
                    IsEnabled = true;
                    break;
                }
            }
            catch (ManagementException)
            {
                IsEnabled = false;
            }
        }
        /// <summary>
        /// This field initializer runs before the constructor body.
        /// </summary>
        private ManagementClass WmiMonitorBrightnessMethods = new ManagementClass("root/wmi", "WmiMonitorBrightnessMethods", null);

        /// <summary>
        /// 輝度を設定する
        /// 数値は0～100
        /// </summary>
        public void SetBrightness(int level)
        {
            // NowLevel changes even when there is no instance to apply the level to.
            NowLevel = level;
            foreach (ManagementObject m in WmiMonitorBrightnessMethods.GetInstances())
            {
                ManagementBaseObject inParams = m.GetMethodParameters("WmiSetBrightness");
                inParams["Brightness"] = level;
                inParams["Timeout"] = 5;
                m.InvokeMethod("WmiSetBrightness", inParams, null);
            }
        }
    }
}
