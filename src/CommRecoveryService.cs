/*
 * Runs a repair loop for communication devices. On start it creates an analytics logger when the
 * feature flag is on, takes the shared DeviceConfig, runs one recovery pass, then checks every
 * five seconds and runs the pass again when the status has changed. A pass first disables and
 * re-enables each visible device that is neither running nor disabled, and only if that fails does
 * it remove the device and rescan. TryRecover wraps each attempt in event-log entries and a timed
 * analytics event.
 */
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
        private HPAHLogger Logger;
        private Timer CheckTimer;

        public CommRecoveryService()
        {
            ServiceName = "IXVEVO Comm Recover";
        }

        protected override void OnStart(string[] args)
        {
            // Logger stays null when the flag is off, and TryRecover checks for that before
            // writing.
            if (new FeatureConfig().ActiveHealthLogging)
                Logger = new HPAHLogger();
            Devices = DeviceConfig.Instance();
            // This first pass runs before the timer exists, so it needs no lock.
            RecoverDevices();

            CheckTimer = new Timer(5000);
            // Elapsed is raised on thread-pool threads, so ticks can overlap, and the lock in
            // CheckDevices serializes them.
            CheckTimer.Elapsed += (sender, e) => CheckDevices();
            CheckTimer.Start();
        }

        protected override void OnStop()
        {
            // A check that is already running is not waited for.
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
                // Disabled devices are left as they are; only visible devices in another
                // non-running state are recovered.
                if (!dev.IsVisible() || dev.IsRunning() || dev.IsDisabled())
                    continue;

                // ReInstall is tried only when ReEnable leaves the device not running.
                if (!TryRecover(dev, RecoveryMethod.ReEnable, () =>
                    {
                        Devices.DisableDevice(dev);
                        Devices.EnableDevice(dev);
                        Devices.UpdateDevicesStatus(false);
                    }))
                {
                    TryRecover(dev, RecoveryMethod.ReInstall, () =>
                    {
                        Devices.RemoveDevice(dev);
                        Devices.RescanDevices();
                        Devices.UpdateDevicesStatus(true);
                    });
                }
            }
        }

        private bool TryRecover(Device dev, RecoveryMethod Method, Action Recover)
        {
            EventLog.WriteEntry("IXVEVO Comm Recovery", Method + " device : " + dev.DisplayName, EventLogEntryType.Warning);
            DateTime Started = DateTime.Now;
            Recover();
            // dev is read only after the action, so the result is the state that the action's last
            // step leaves it in.
            bool Recovered = dev.IsRunning();
            // Elapsed time is truncated to whole seconds, so 1.9 s is logged as 1.
            if (Logger != null)
                Logger.WriteEvent(dev.DeviceID, dev.DisplayName, ConnectionError.YellowBang,
                    Recovered ? RecoverResult.Success : RecoverResult.Fail, Method, (int)(DateTime.Now - Started).TotalSeconds);
            EventLog.WriteEntry("IXVEVO Comm Recovery", Method + (Recovered ? " succeeded : " : " failed : ") + dev.DisplayName,
                Recovered ? EventLogEntryType.Information : EventLogEntryType.Error);
            return Recovered;
        }
    }
}
