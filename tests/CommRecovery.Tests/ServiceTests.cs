/*
 * Tests the service against the device file. HostedService exposes OnStart and OnStop.
 * WriteDevices lays out three network devices, a modem and a Bluetooth adapter in chosen states,
 * State reads one state back, and EventLogText captures the event log written during an action.
 * Parallel runs are turned off for the assembly because every test shares one device file, the
 * registry flag and the process environment.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _DaldaRex
{
    // Runs the service as its host does: OnStart, the timer's check, OnStop.
    class HostedService : CommRecoveryService
    {
        public void Start() { OnStart(new string[0]); }
        /// <summary>
        /// new hides ServiceBase.Stop, so a test calls OnStop directly.
        /// </summary>
        public new void Stop() { OnStop(); }
    }

    public class ServiceTests
    {
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "CommRecoveryTests");
        static readonly string DeviceFile = Path.Combine(Folder, "devices.txt");

        // One device file for the whole run: DeviceConfig is created once for the process.
        internal static void WriteDevices(string NetA, string NetB, string NetC, string Bluetooth)
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("HPCOMMDEV_DEVICES", DeviceFile);
            File.WriteAllLines(DeviceFile, new[]
            {
                "Net|PCI\\VEN_A|Wireless-AC A|" + NetA + "|a.inf",
                "Net|PCI\\VEN_B|Ethernet B|" + NetB + "|b.inf",
                "Net|PCI\\VEN_C|Ethernet C|" + NetC + "|c.inf",
                "Modem|USB\\VID_M|Mobile Broadband Modem|running|m.inf",
                "Bluetooth|USB\\VID_BT|Bluetooth Adapter|" + Bluetooth + "|bt.inf",
            });
        }

        internal static string State(string DeviceID)
        {
            // Field 3 of a line is its state; Single throws if no line, or more than one line,
            // holds the ID.
            return File.ReadAllLines(DeviceFile).Single(l => l.Contains("|" + DeviceID + "|")).Split('|')[3];
        }

        internal static string EventLogText(Action Run)
        {
            string LogFolder = Path.Combine(Folder, "eventlog");
            if (Directory.Exists(LogFolder))
                Directory.Delete(LogFolder, true);
            // Mono's local event-log store is pointed at a fresh folder, so the returned text
            // holds only this run's entries, read from its Application subfolder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + LogFolder);
            Run();
            return string.Concat(Directory.GetFiles(Path.Combine(LogFolder, "Application"), "*.log").Select(File.ReadAllText));
        }

        [Fact]
        public void ServiceRecoversFailedDevicesAndLeavesDisabledOnesAlone()
        {
            // A stopped, a broken and a disabled network device plus a disabled Bluetooth adapter:
            // the first needs a re-enable, the second a reinstall, and the third must stay
            // disabled.
            WriteDevices("stopped", "broken", "disabled", "disabled");
            HostedService Service = new HostedService();

            // A flag of 0 keeps the logger off, so only the event log records the passes.
            string Log = EventLogText(() => AnalyticsTests.WithFeatureValue(0, RegistryValueKind.DWord, () =>
            {
                Service.Start();
                // This explicit call takes the place of a timer tick.
                Service.CheckDevices();
                Service.Stop();
            }));

            Assert.Equal("running", State("PCI\\VEN_A"));
            Assert.Equal("running", State("PCI\\VEN_B"));
            Assert.Equal("disabled", State("PCI\\VEN_C"));
            // The Bluetooth adapter starts disabled and must end running.
            Assert.Equal("running", State("USB\\VID_BT"));
            Assert.Contains("ReEnable succeeded : Wireless-AC A", Log);
            // ReInstall must not be tried once ReEnable has succeeded.
            Assert.DoesNotContain("ReInstall device : Wireless-AC A", Log);
            Assert.Contains("ReEnable failed : Ethernet B", Log);
            Assert.Contains("ReInstall succeeded : Ethernet B", Log);
            // Ethernet C is disabled, so it gets no entry at all.
            Assert.DoesNotContain("Ethernet C", Log);
        }

        [Fact]
        public void TimerCheckRecoversADeviceThatFailsWhileRunning()
        {
            WriteDevices("running", "running", "running", "running");
            HostedService Service = new HostedService();

            AnalyticsTests.WithFeatureValue(0, RegistryValueKind.DWord, () =>
            {
                Service.Start();
                // Rewriting the file between start and check changes the status, so the check must
                // notice the change and recover Ethernet B.
                WriteDevices("running", "stopped", "running", "running");
                Service.CheckDevices();
                Service.Stop();
            });

            Assert.Equal("running", State("PCI\\VEN_B"));
        }

        [Fact]
        public void InstallerAndServiceNameTheSameService()
        {
            ServiceInstaller Installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();

            // The service name set in the constructor must equal the installer's ServiceName.
            Assert.Equal(Installer.ServiceName, new CommRecoveryService().ServiceName);
        }
    }
}
