/*
 * Checks embedded signatures. Each method writes the file name to the Windows event log under a
 * fixed source, then returns the WinVerifyTrust-based result.
 */
using System.Diagnostics;

namespace _DaldaRex.Tools
{
    class Signtool
    {
        private bool Verify(string arg)
        {
            EventLog.WriteEntry("IXVEVO Comm Recovery", "Verify " + arg, EventLogEntryType.Information);
            return DigitalSignatureVerification.VerifyEmbeddedSignature(arg);
        }

        public bool VerifyExe(string ExeFile)
        {
            return Verify(ExeFile);
        }

        public bool VerifyDriver(string driver, string inf)
        {
            return Verify(driver);
        }
    }
}
