// Stand-in for the device-control library: the devices of one class, as the device file that
// HPCOMMDEV_DEVICES names shows them. Every change is written back to that file at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HPCommDevControl
{
    public class ClassDevices
    {
        private readonly string ClassName;
        private readonly List<Device> Devices = new List<Device>();

        // The flag is taken as the library's callers pass it; this stand-in has no use for it.
        public ClassDevices(string ClassName, bool Present)
        {
            this.ClassName = ClassName;
            Take(Read(), false);
        }

        private static string FilePath()
        {
            return Environment.GetEnvironmentVariable("HPCOMMDEV_DEVICES");
        }

        private List<Device> Read()
        {
            return File.ReadAllLines(FilePath()).Select(Device.Parse)
                .Where(d => d != null && d.Class == ClassName).ToList();
        }

        // Applies Change to every device in the file and writes the file back when one changed.
        private static bool Rewrite(Func<Device, bool> Change)
        {
            string[] Lines = File.ReadAllLines(FilePath());
            bool Changed = false;
            for (int i = 0; i < Lines.Length; i++)
            {
                Device d = Device.Parse(Lines[i]);
                if (d != null && Change(d))
                {
                    Lines[i] = d.ToString();
                    Changed = true;
                }
            }
            if (Changed)
                File.WriteAllLines(FilePath(), Lines);

            return Changed;
        }

        // With StatesOnly the held devices get their new states; otherwise new devices are added
        // and those gone from the file dropped as well.
        private void Take(List<Device> Current, bool StatesOnly)
        {
            foreach (Device c in Current)
            {
                Device d = Devices.Find(x => x.IsSame(c));
                if (d != null)
                {
                    d.State = c.State;
                    d.Inf = c.Inf;
                }
                else if (!StatesOnly)
                    Devices.Add(c);
            }
            if (!StatesOnly)
                Devices.RemoveAll(d => !Current.Exists(c => c.IsSame(d)));
        }

        private bool SetState(Device dev, string NewState, params string[] From)
        {
            bool Done = Rewrite(d =>
            {
                if (!d.IsSame(dev) || (From.Length > 0 && !From.Contains(d.State)))
                    return false;
                d.State = NewState;
                return true;
            });
            if (Done)
                dev.State = NewState;

            return Done;
        }

        public List<Device> GetDevices()
        {
            return Devices.FindAll(d => d.State != "removed");
        }

        public bool IsStatusChanged(bool Update)
        {
            List<Device> Current = Read();
            bool Changed = Current.Count != Devices.Count
                || Current.Exists(c => !Devices.Exists(d => d.IsSame(c) && d.State == c.State));
            if (Update)
                Take(Current, false);

            return Changed;
        }

        public void UpdateDevicesStatus(bool StatesOnly)
        {
            Take(Read(), StatesOnly);
        }

        // A broken device answers neither.
        public bool DisableDevice(Device dev)
        {
            return SetState(dev, "disabled", "running", "stopped");
        }

        public bool EnableDevice(Device dev)
        {
            return SetState(dev, "running", "disabled", "stopped");
        }

        public bool RemoveDevice(Device dev)
        {
            return SetState(dev, "removed");
        }

        // A rescan finds every removed device again, of any class; one without a driver stays broken.
        public bool RescanDevices()
        {
            return Rewrite(d =>
            {
                if (d.State != "removed")
                    return false;
                d.State = d.Inf == "" ? "broken" : "running";
                return true;
            });
        }

        public bool DeleteDriver(Device dev)
        {
            return Rewrite(d =>
            {
                if (!d.IsSame(dev) || d.Inf == "")
                    return false;
                d.Inf = "";
                return true;
            });
        }

        public string InfFile(Device dev)
        {
            Device d = Read().Find(x => x.IsSame(dev));
            return d == null ? null : d.Inf;
        }

        public Device FindWiFiDevice()
        {
            return GetDevices().Find(d =>
            {
                string Name = d.DisplayName.ToLower();
                return Name.Contains("wireless") || Name.Contains("802.11") || Name.Contains("wlan");
            });
        }
    }
}
