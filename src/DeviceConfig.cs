/*
 * Groups the network, modem and proximity device collections behind one shared instance, so
 * callers can check status, enable, disable, remove or inspect drivers without knowing which
 * collection holds a device. Methods that take a Device look it up by DeviceID in the Net, Modem
 * and Proximity collections in turn. EnableDevice, DisableDevice and RemoveDevice act on every
 * match, while DeleteDriver and GetInstalledInf stop at the first. HasProblem updates status
 * before it reads the lists. Bluetooth devices are handled through a collection that
 * EnableBTDevice creates on each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HPCommDevControl;

namespace _DaldaRex
{
    class DeviceConfig
    {
        /// <summary>
        /// Each collection is built once in the private constructor and reused by every call on the
        /// shared instance.
        /// </summary>
        ClassDevices NetDevices;
        ClassDevices ModemDevices;
        ClassDevices NFCDevices;

        /// <summary>
        /// Set on the first call to Instance() and returned by every later call; the private
        /// constructor keeps other code from making another instance.
        /// </summary>
        static DeviceConfig _instance;

        private DeviceConfig()
        {
            // All three collections get true as the second argument, and so does the Bluetooth
            // collection in EnableBTDevice.
            NetDevices = new ClassDevices("Net", true);
            ModemDevices = new ClassDevices("Modem", true);
            NFCDevices = new ClassDevices("Proximity", true);
        }

        public bool IsStatusChanged()
        {
            // The || short-circuits: once Net reports a change, Modem and Proximity are not asked,
            // so their IsStatusChanged(true) calls run only when the earlier groups report none.
            if (NetDevices.IsStatusChanged(true) || ModemDevices.IsStatusChanged(true) || NFCDevices.IsStatusChanged(true))
                return true;

            return false;
        }

        public bool EnableBTDevice()
        {
            // The Bluetooth collection is local and is not kept between calls.
            ClassDevices BTDevices = new ClassDevices("Bluetooth", true);

            List<Device> Devices = BTDevices.GetDevices();

            bool isChanged = false;
            foreach (Device dev in Devices)
            {
                // Only disabled devices are enabled, each logged as a warning with event ID 111;
                // an empty list or no disabled device returns false and logs nothing.
                if (dev.IsDisabled())
                {
                    EventLog.WriteEntry("IXVEVO Comm Recovery", "SWEnable device : " + dev.DisplayName, EventLogEntryType.Warning, 111);
                    BTDevices.EnableDevice(dev);
                    isChanged = true;
                }
            }

            return isChanged;
        }

        public bool HasProblem()
        {
            // Passing false means each collection receives true, so status is updated before the
            // checks below read it.
            UpdateDevicesStatus(false);

            List<Device> NetDevs = NetDevices.GetDevices();
            List<Device> ModemDevs = ModemDevices.GetDevices();
            List<Device> NFCDevs = NFCDevices.GetDevices();

            foreach (Device dev in NetDevs)
            {
                // A device counts as a problem when it is visible, not running and not disabled,
                // so a switched-off device is not reported; the first such device, in Net, Modem,
                // Proximity order, ends the search with true.
                if (dev.IsVisible() && !dev.IsRunning() && !dev.IsDisabled())
                {
                    return true;
                }
            }

            foreach (Device dev in ModemDevs)
            {
                if (dev.IsVisible() && !dev.IsRunning() && !dev.IsDisabled())
                {
                    return true;
                }
            }

            foreach (Device dev in NFCDevs)
            {
                if (dev.IsVisible() && !dev.IsRunning() && !dev.IsDisabled())
                {
                    return true;
                }
            }
            return false;
        }

        public List<Device> GetDevices()
        {
            // Results are joined in Net, Modem, Proximity order into a new list; a device held by
            // two collections appears twice.
            List<Device> Devs = new List<Device>();

            Devs.AddRange(NetDevices.GetDevices());
            Devs.AddRange(ModemDevices.GetDevices());
            Devs.AddRange(NFCDevices.GetDevices());

            return Devs;
        }

        public void UpdateDevicesStatus(bool IsReinstall)
        {
            // Each collection receives the negation: true for a normal update, false when
            // IsReinstall is set.
            NetDevices.UpdateDevicesStatus(!IsReinstall);
            ModemDevices.UpdateDevicesStatus(!IsReinstall);
            NFCDevices.UpdateDevicesStatus(!IsReinstall);
        }

        public static DeviceConfig Instance()
        {
            if (_instance == null)
                _instance = new DeviceConfig();

            return _instance;
        }

        public Device FindWiFiDevice()
        {
            // Only the network collection is searched.
            return NetDevices.FindWiFiDevice();
        }

        public bool RemoveDevice(Device dev)
        {
            List<Device> NetDevs = NetDevices.GetDevices();
            List<Device> ModemDevs = ModemDevices.GetDevices();
            List<Device> NFCDevs = NFCDevices.GetDevices();

            // Matching is by DeviceID, so the passed object need not come from these lists; every
            // matching entry in every collection is acted on.
            foreach (Device d in NetDevs)
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    NetDevices.RemoveDevice(d);
                }
            }

            foreach (Device d in ModemDevs)
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    ModemDevices.RemoveDevice(d);
                }
            }

            foreach (Device d in NFCDevs)
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    NFCDevices.RemoveDevice(d);
                }
            }

            return false;
        }

        /// <summary>
        /// As in RemoveDevice, each collection enables its own matching entry, not the passed
        /// object.
        /// </summary>
        public void EnableDevice(Device dev)
        {
            List<Device> NetDevs = NetDevices.GetDevices();
            List<Device> ModemDevs = ModemDevices.GetDevices();
            List<Device> NFCDevs = NFCDevices.GetDevices();

            foreach (Device d in NetDevs)
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    NetDevices.EnableDevice(d);
                }
            }

            foreach (Device d in ModemDevs)
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    ModemDevices.EnableDevice(d);
                }
            }

            foreach (Device d in NFCDevs)
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    NFCDevices.EnableDevice(d);
                }
            }
        }

        /// <summary>
        /// Same DeviceID search as EnableDevice, disabling each match.
        /// </summary>
        public void DisableDevice(Device dev)
        {
            List<Device> NetDevs = NetDevices.GetDevices();
            List<Device> ModemDevs = ModemDevices.GetDevices();
            List<Device> NFCDevs = NFCDevices.GetDevices();

            foreach (Device d in NetDevs)
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    NetDevices.DisableDevice(d);
                }
            }

            foreach (Device d in ModemDevs)
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    ModemDevices.DisableDevice(d);
                }
            }

            foreach (Device d in NFCDevs)
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    NFCDevices.DisableDevice(d);
                }
            }
        }

        public bool RescanDevices()
        {
            // Only the network collection is rescanned, and its result is returned.
            return NetDevices.RescanDevices();
        }

        public bool Is884DExist()
        {
            foreach (Device device in NetDevices.GetDevices())
            {
                // Lowercasing the ID makes the substring test ignore case; a match returns true
                // without logging, otherwise a warning with event ID 5 is written.
                if (device.DeviceID.ToLower().Contains("884d103c"))
                {
                    return true;
                }
            }
            EventLog.WriteEntry("IXVEVO Comm Recovery", "No 884D device", EventLogEntryType.Warning, 5);
            return false;
        }

        public bool DeleteDriver(Device dev)
        {
            // Unlike EnableDevice, the search stops at the first DeviceID match in Net, Modem,
            // Proximity order and returns that collection's result; false means no collection
            // holds the device.
            foreach (Device d in NetDevices.GetDevices())
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    return NetDevices.DeleteDriver(d);
                }
            }

            foreach (Device d in ModemDevices.GetDevices())
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    return ModemDevices.DeleteDriver(d);
                }
            }

            foreach (Device d in NFCDevices.GetDevices())
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    return NFCDevices.DeleteDriver(d);
                }
            }

            return false;
        }

        public string GetInstalledInf(Device dev)
        {
            // Same first-match search as DeleteDriver; null means no collection holds the device.
            foreach (Device d in NetDevices.GetDevices())
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    return NetDevices.InfFile(d);
                }
            }

            foreach (Device d in ModemDevices.GetDevices())
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    return ModemDevices.InfFile(d);
                }
            }

            foreach (Device d in NFCDevices.GetDevices())
            {
                if (d.DeviceID == dev.DeviceID)
                {
                    return NFCDevices.InfFile(d);
                }
            }

            return null;
        }
    }
}
