// Stand-in for the Active Health collector: it logs each run to collector.log beside itself and,
// with --check-consent, exits 0 only when ACTIVEHEALTH_CONSENT is 1.
using System;
using System.IO;

namespace ActiveHealthAppAnalytics
{
    static class Program
    {
        static int Main(string[] args)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "collector.log"),
                DateTime.Now.ToString("s") + " [" + string.Join(" ", args) + "]" + Environment.NewLine);

            if (args.Length > 0 && args[0] == "--check-consent")
                return Environment.GetEnvironmentVariable("ACTIVEHEALTH_CONSENT") == "1" ? 0 : 1;

            return 0;
        }
    }
}
