/*
 * Tests that the agent starts the collector installed under the HPAH folder only when it is signed
 * and startable, and that consent decides whether a collecting run follows the consent check. Each
 * test builds a collector, installs it signed or unsigned, sets the consent variable, calls the
 * agent once and reads which runs the collector logged. The constructor clears the install folder
 * of a collector and log, moving them aside, and Dispose deletes what the test made and moves them
 * back.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace _DaldaRex
{
    // The collector is started from C:\Program Files\DaldaRex\HPAH, which Mono's launcher takes as
    // /Program Files/DaldaRex/HPAH: the tests lay it out there as the install does, from the working
    // folder /, and put back a collector that was installed before.
    public class CollectorTests : IDisposable
    {
        const string Folder = "/Program Files/DaldaRex/HPAH";
        static readonly string Collector = Path.Combine(Folder, "ActiveHealthAppAnalytics.exe");
        static readonly string Log = Path.Combine(Folder, "collector.log");
        static readonly string Cert = Path.Combine(ServiceTests.Folder, "collector");
        static readonly string Saved = Path.Combine(ServiceTests.Folder, "installed-collector");

        /// <summary>
        /// Waits for the tool and fails the constructor or test when it exits with anything but 0.
        /// </summary>
        static void Run(string File, string Arguments)
        {
            Process p = Process.Start(new ProcessStartInfo(File, Arguments) { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        // A throwaway code-signing certificate, made anew for each run.
        static CollectorTests()
        {
            Directory.CreateDirectory(ServiceTests.Folder);
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=Test -addext extendedKeyUsage=codeSigning -keyout "
                + Cert + ".key -out " + Cert + ".crt");
        }

        public CollectorTests()
        {
            Directory.CreateDirectory(Folder);
            Directory.CreateDirectory(Saved);
            // With -sfn an existing link is replaced, so each test can lay the links again.
            Run("ln", "-sfn / /C:");
            Run("ln", "-sfn HPAH \"" + Folder + "\\\\\"");
            // Moving these aside leaves no log, so only runs of this test's collector are read.
            foreach (string f in new[] { Collector, Log })
                if (File.Exists(f))
                    File.Move(f, Path.Combine(Saved, Path.GetFileName(f)));
            Environment.SetEnvironmentVariable("WINTRUST_CAFILE", Cert + ".crt");
            Environment.CurrentDirectory = "/";
        }

        public void Dispose()
        {
            foreach (string f in new[] { Collector, Log })
            {
                File.Delete(f);
                if (File.Exists(Path.Combine(Saved, Path.GetFileName(f))))
                    File.Move(Path.Combine(Saved, Path.GetFileName(f)), f);
            }
        }

        /// <summary>
        /// Returns the bracketed arguments of each logged run; with consent "1" a signed collector
        /// logs "[--check-consent]" then "[]".
        /// </summary>
        static string[] RunsOfCollector(bool Signed, string Consent, bool Startable = true)
        {
            string Built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActiveHealthAppAnalytics.exe");
            if (!Startable)
            {
                // With its CLI header cleared the collector is no .NET program, and with no execute
                // bit the system refuses to start it, as when the elevation prompt is declined.
                byte[] Image = File.ReadAllBytes(Built);
                // The offset starts from the header position stored at 0x3C of the image; the
                // eight bytes cleared are the entry named in the comment above.
                Array.Clear(Image, BitConverter.ToInt32(Image, 0x3C) + 24 + 96 + 14 * 8, 8);
                Built = Path.Combine(ServiceTests.Folder, "not-startable.exe");
                File.WriteAllBytes(Built, Image);
            }
            if (Signed)
                Run("osslsigncode", "sign -certs " + Cert + ".crt -key " + Cert + ".key -in " + Built + " -out \"" + Collector + "\"");
            else
                File.Copy(Built, Collector);
            Environment.SetEnvironmentVariable("ACTIVEHEALTH_CONSENT", Consent);

            HPAHAgent.CallAgent();

            // Cutting at '[' drops the timestamp; with no log the collector never ran.
            return File.Exists(Log) ? Array.ConvertAll(File.ReadAllLines(Log), l => l.Substring(l.IndexOf('['))) : new string[0];
        }

        [Fact]
        public void SignedCollectorChecksConsentThenCollects()
        {
            Assert.Equal(new[] { "[--check-consent]", "[]" }, RunsOfCollector(true, "1"));
        }

        [Fact]
        public void SignedCollectorOnlyChecksWhenConsentIsRefused()
        {
            Assert.Equal(new[] { "[--check-consent]" }, RunsOfCollector(true, "0"));
        }

        [Fact]
        public void CollectorThatCannotStartIsSkipped()
        {
            Assert.Empty(RunsOfCollector(true, "1", false));
        }

        [Fact]
        public void UnsignedCollectorNeverRuns()
        {
            Assert.Empty(RunsOfCollector(false, "1"));
        }
    }
}
