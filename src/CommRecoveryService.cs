using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using HPCommDevControl;

namespace _DaldaRex
{
    class CommRecoveryService : ServiceBase
    {
        private DeviceConfig Devices;
        private Timer CheckTimer;

        public CommRecoveryService()
        {
            ServiceName = "IXVEVO Comm Recover";
        }

        protected override void OnStart(string[] args)
        {
            Devices = DeviceConfig.Instance();
            RecoverDevices();

            CheckTimer = new Timer(5000);
            CheckTimer.Elapsed += (sender, e) => CheckDevices();
            CheckTimer.Start();
        }

        protected override void OnStop()
        {
            CheckTimer.Stop();
        }

        internal void CheckDevices()
        {
            lock (Devices)
            {
                Devices.EnableBTDevice();
                if (Devices.IsStatusChanged())
                    RecoverDevices();
            }
        }

        private void RecoverDevices()
        {
            if (!Devices.HasProblem())
                return;

            foreach (Device dev in Devices.GetDevices())
            {
                if (!dev.IsVisible() || dev.IsRunning() || dev.IsDisabled())
                    continue;

                if (!TryRecover(dev, "ReEnable", () =>
                    {
                        Devices.DisableDevice(dev);
                        Devices.EnableDevice(dev);
                        Devices.UpdateDevicesStatus(false);
                    }))
                {
                    TryRecover(dev, "ReInstall", () =>
                    {
                        Devices.RemoveDevice(dev);
                        Devices.RescanDevices();
                        Devices.UpdateDevicesStatus(true);
                    });
                }
            }
        }

        private bool TryRecover(Device dev, string Method, Action Recover)
        {
            EventLog.WriteEntry("IXVEVO Comm Recovery", Method + " device : " + dev.DisplayName, EventLogEntryType.Warning);
            Recover();
            bool Recovered = dev.IsRunning();
            EventLog.WriteEntry("IXVEVO Comm Recovery", Method + (Recovered ? " succeeded : " : " failed : ") + dev.DisplayName,
                Recovered ? EventLogEntryType.Information : EventLogEntryType.Error);
            return Recovered;
        }
    }
}
