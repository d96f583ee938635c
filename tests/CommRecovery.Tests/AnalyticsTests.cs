/*
 * Tests the analytics path: recovery events reaching a JSON session file, the logger's rules on
 * lost files and old logs, the network type taken from a device name, and the registry flag that
 * turns logging on. UseNewAnalyticsFolders gives each test a fresh folder tree and returns the log
 * folder. WithFeatureValue sets the flag for one action and then restores it, and ServiceTests
 * reuses it. These tests share the device file, the registry and the process environment with
 * ServiceTests, so they depend on the assembly-wide ban on parallel runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace _DaldaRex
{
    public class AnalyticsTests
    {
        /// <summary>
        /// The tests of FeatureConfig show that the service reads its Active Health Logging value
        /// under this key.
        /// </summary>
        const string FeatureKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\MellaDor\IXVEVO Sure Connect";

        // Drive C: and %PROGRAMDATA% stand in a new folder that becomes the working folder, as the
        // service's install lays them out; MONO_IOMAP=all maps the Windows paths into it.
        static string UseNewAnalyticsFolders()
        {
            // Deleting the tree first keeps a session file from an earlier test from making
            // SessionFiles(...).Single() fail.
            string Root = Path.Combine(ServiceTests.Folder, "analytics");
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            string Install = Path.Combine(Root, "C:", "Program Files", "DaldaRex");
            Directory.CreateDirectory(Install);
            // The first test expects the logger to place this metadata file beside its session
            // files.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "metadata-10.5-1.0.json"), Path.Combine(Install, "metadata-10.5-1.0.json"));
            Environment.CurrentDirectory = Root;
            Environment.SetEnvironmentVariable("PROGRAMDATA", Path.Combine(Root, "ProgramData"));
            // Only the path is built here; the test of old logs creates the folder itself, and the
            // others leave that to the logger.
            return Path.Combine(Root, "ProgramData", "Velvito-Calmelix", "IXVEVO Active Health", "App Analytics", "App Logs", "IXVEVO Sure Connect");
        }

        static string[] SessionFiles(string LogPath)
        {
            // The metadata file also ends in .json, so it is filtered out to leave only session
            // files.
            return Directory.GetFiles(LogPath, "*.json").Where(f => !f.Contains("metadata")).ToArray();
        }

        internal static void WithFeatureValue(object Value, RegistryValueKind Kind, Action Run)
        {
            // Old is null when the value is missing, and the finally block then deletes the value
            // instead of writing null back.
            object Old = Registry.GetValue(FeatureKey, "Active Health Logging", null);
            Registry.SetValue(FeatureKey, "Active Health Logging", Value, Kind);
            try
            {
                Run();
            }
            finally
            {
                if (Old != null)
                    Registry.SetValue(FeatureKey, "Active Health Logging", Old);
                else
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MellaDor\IXVEVO Sure Connect", true).DeleteValue("Active Health Logging");
            }
        }

        [Fact]
        public void ServiceRecordsEachRecoveryInTheSessionFile()
        {
            string LogPath = UseNewAnalyticsFolders();
            // Only Ethernet B is broken, so every event in the session should concern that device.
            ServiceTests.WriteDevices("running", "broken", "running", "running");

            WithFeatureValue(1, RegistryValueKind.DWord, () =>
            {
                HostedService Service = new HostedService();
                // Start runs the first recovery pass, and Stop follows at once, so no timer tick
                // takes part.
                Service.Start();
                Service.Stop();
            });

            Assert.True(File.Exists(Path.Combine(LogPath, "metadata-10.5-1.0.json")));
            // The session is the first item of the file's events list, and it holds an appsession
            // map and a data list whose items are keyed by the metadata version 10.5.
            var Session = (IDictionary)((IList)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                File.ReadAllText(SessionFiles(LogPath).Single()))["events"])[0];
            // Field 6 of appsession must be the system Caption, which is the PRETTY_NAME value of
            // /etc/os-release.
            Assert.Equal(File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Split('"')[1],
                ((IDictionary)Session["appsession"])["6"]);
            var Events = ((IList)Session["data"]).Cast<IDictionary>().Select(e => (IDictionary)e["10.5"]).ToList();
            // On the broken device ReEnable fails and ReInstall succeeds, so field 6 holds the
            // method and field 5 the result, in that order.
            Assert.Equal(new[] { "ReEnable Fail", "ReInstall Success" }, Events.Select(e => e["6"] + " " + e["5"]));
            Assert.All(Events, e => Assert.Equal("PCI\\VEN_B", e["1"]));
            // Field 3 is the network type; the name Ethernet B maps to LAN.
            Assert.All(Events, e => Assert.Equal("LAN", e["3"]));
        }

        [Fact]
        public void LoggerStartsANewSessionWhenItsFileIsGone()
        {
            string LogPath = UseNewAnalyticsFolders();
            HPAHLogger Logger = new HPAHLogger();
            Logger.WriteEvent("DEV\\1", "First", ConnectionError.YellowBang, RecoverResult.Success, RecoveryMethod.ReEnable, 1);
            // The session file is deleted under a live logger, and the next write must then start
            // a new file that holds only the second event.
            File.Delete(SessionFiles(LogPath).Single());

            Logger.WriteEvent("DEV\\2", "Second", ConnectionError.YellowBang, RecoverResult.Success, RecoveryMethod.ReEnable, 1);

            string Text = File.ReadAllText(SessionFiles(LogPath).Single());
            Assert.Contains("Second", Text);
            Assert.DoesNotContain("First", Text);
        }

        [Fact]
        public void LoggerWritesNothingOnceTheOldestLogIsOver30DaysOld()
        {
            string LogPath = UseNewAnalyticsFolders();
            Directory.CreateDirectory(LogPath);
            // The name follows the session-file pattern and the write time is set 31 days back, so
            // the logger must then add nothing, not even metadata.
            string Old = Path.Combine(LogPath, "20200101T000000000.json");
            File.WriteAllText(Old, "{}");
            File.SetLastWriteTime(Old, DateTime.Now.AddDays(-31));

            new HPAHLogger().WriteEvent("DEV\\1", "First", ConnectionError.YellowBang, RecoverResult.Success, RecoveryMethod.ReEnable, 1);

            Assert.Equal(new[] { Old }, Directory.GetFiles(LogPath));
        }

        [Fact]
        public void NetworkTypeComesFromTheDeviceName()
        {
            // Only the name varies, and Type is read from the HPAHEvent built with it.
            Func<string, NetworkType> TypeOf = Name =>
                new HPAHEvent(DateTime.Now, "ID", Name, ConnectionError.YellowBang, RecoverResult.Success, RecoveryMethod.ReEnable, 0).Type;

            // This name holds both Wireless and Ethernet, yet it must come out WLAN.
            Assert.Equal(NetworkType.WLAN, TypeOf("Wireless LAN Ethernet Adapter"));
            Assert.Equal(NetworkType.LAN, TypeOf("Realtek Ethernet"));
            Assert.Equal(NetworkType.WWAN, TypeOf("LTE Mobile Broadband Modem"));
            Assert.Equal(NetworkType.Unknown, TypeOf("NFC Controller"));
        }

        [Fact]
        public void FeatureIsOnOnlyForADwordOfOne()
        {
            // Only a DWORD of 1 turns the feature on; a DWORD of 2 and the string "1" both leave
            // it off.
            WithFeatureValue(1, RegistryValueKind.DWord, () => Assert.True(new FeatureConfig().ActiveHealthLogging));
            WithFeatureValue(2, RegistryValueKind.DWord, () => Assert.False(new FeatureConfig().ActiveHealthLogging));
            WithFeatureValue("1", RegistryValueKind.String, () => Assert.False(new FeatureConfig().ActiveHealthLogging));
        }
    }
}
