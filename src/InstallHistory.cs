/*
 * Records a device's name and ID with two failure flags that start false and stay public for
 * callers to set.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace _DaldaRex
{
    // SP120372 Class to capture List of failed Installations
    class InstallHistory
    {
        public string DeviceName;
        public string DeviceID;
        public bool InfFailed;
        public bool InstallerFailed;
        public InstallHistory(string DeviceName, string DeviceID)
        {
            this.InfFailed = false;
            this.InstallerFailed = false;
            this.DeviceName = DeviceName;
            this.DeviceID = DeviceID;
        }
    }
}
