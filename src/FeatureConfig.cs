/*
 * Reads two on/off feature flags from one machine-wide registry key at construction and exposes
 * them as read-only properties; each flag is true only when its stored value is the integer 1.
 */
using System.Resources;
using Microsoft.Win32;

namespace _DaldaRex
{
    class FeatureConfig
    {
        public bool LoadBalance { get; private set; }
        public bool ActiveHealthLogging { get; private set; }

        public FeatureConfig()
        {
            string registryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\MellaDor\IXVEVO Sure Connect";

            try
            {
                //Reading Load Balance flag
                if ((int)Registry.GetValue(registryPath, "Load Balance", 0) == 1)
                    LoadBalance = true;
                else
                    LoadBalance = false;
            }
            catch
            {
                LoadBalance = false;
            }

            try
            {
                //Reading Active Health Logging flag
                if ((int)Registry.GetValue(registryPath, "Active Health Logging", 0) == 1)
                    ActiveHealthLogging = true;
                else
                    ActiveHealthLogging = false;
            }
            catch
            {
                ActiveHealthLogging = false;
            }
        }
    }
}
