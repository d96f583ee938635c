using System;
using System.Runtime.InteropServices;

namespace _DaldaRex.Tools
{
    public class DigitalSignatureVerification
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            /// <summary>
            /// The size field must be the first member and must match the marshalled layout,
            /// because WinVerifyTrust reads it to recognise the struct version.
            /// </summary>
            uint structSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            IntPtr pszFilePath;
            IntPtr hFile = IntPtr.Zero;
            IntPtr pgKnownSubject = IntPtr.Zero;

            public WinTrustFileInfo(string _filePath)
            {
                // The path is copied to unmanaged memory that stays alive until this wrapper is
                // finalized, unless a WinTrustData takes it over. The copy made by StructureToPtr
                // points at that same buffer.
                pszFilePath = Marshal.StringToCoTaskMemAuto(_filePath);
            }

            ~WinTrustFileInfo()
            {
                Marshal.FreeCoTaskMem(pszFilePath);
            }
        }

        private enum WinTrustDataUIChoice : uint
        {
            All = 1,
            None = 2,
            NoBad = 3,
            NoGood = 4
        }

        [Flags]
        private enum WinTrustDataProvFlags : uint
        {
            UseIe4TrustFlag = 0x1,
            NoIe4ChainFlag = 0x2,
            NoPolicyUsageFlag = 0x4,
            RevocationCheckNone = 0x10,
            RevocationCheckEndCert = 0x20,
            RevocationCheckChain = 0x40,
            RevocationCheckChainExcludeRoot = 0x80,
            SaferFlag = 0x100,
            HashOnlyFlag = 0x200,
            UseDefaultOsverCheck = 0x400,
            LifetimeSigningFlag = 0x800,
            CacheOnlyUrlRetrieval = 0x1000,
            DisableMD2andMD4 = 0x2000
        }

        private enum WinTrustDataUIContext : uint
        {
            Execute = 0,
            Install = 1
        }

        private enum WinTrustDataStateAction : uint
        {
            Ignore = 0x00000000,
            Verify = 0x00000001,
            Close = 0x00000002,
            AutoCache = 0x00000003,
            AutoCacheFlush = 0x00000004
        }

        private enum WinTrustDataRevocationChecks : uint
        {
            None = 0x00000000,
            WholeChain = 0x00000001
        }

        private enum WinTrustDataChoice : uint
        {
            File = 1,
            Catalog = 2,
            Blob = 3,
            Signer = 4,
            Certificate = 5
        }

        private enum WinVerifyTrustResult : uint
        {
            Success = 0,
            ProviderUnknown = 0x800b0001,               // Trust provider is not recognized on this system
            ActionUnknown = 0x800b0002,                 // Trust provider does not support the specified action
            SubjectFormUnknown = 0x800b0003,            // Trust provider does not support the form specified for the subject
            SubjectNotTrusted = 0x800b0004,             // Subject failed the specified verification action
            FileNotSigned = 0x800b0100,                 // TRUST_E_NOSIGNATURE - File was not signed
            SubjectExplicitlyDistrusted = 0x800b0111,   // Signer's certificate is in the Untrusted Publishers store
            SignatureOrFileCorrupt = 0x80096010,        // TRUST_E_BAD_DIGEST - file was probably corrupt
            SubjectCertExpired = 0x800b0101,            // CERT_E_EXPIRED - Signer's certificate was expired
            SubjectCertificateRevoked = 0x800b010C,     // CERT_E_REVOKED - Subject's certificate was revoked
            UntrustedRoot = 0x800B0109,                 // CERT_E_UNTRUSTEDROOT - A certification chain could not be built to a trusted root authority.
            FileError = 0x800B0003,                     // The file is non-existent or does not have appropriate permissions to open
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustData
        {
            uint structSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            IntPtr policyCallbackData = IntPtr.Zero;
            IntPtr SIPClientData = IntPtr.Zero;
            WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
            WinTrustDataRevocationChecks RevocationChecks;
            WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
            IntPtr FileInfoPtr;
            WinTrustDataStateAction StateAction;
            IntPtr StateData = IntPtr.Zero;
            string URLReference;
            /// <summary>
            /// Revocation is checked along the whole chain except the root, and no UI is shown.
            /// </summary>
            WinTrustDataProvFlags ProvFlags = WinTrustDataProvFlags.RevocationCheckChainExcludeRoot;
            WinTrustDataUIContext UIContext;

            public WinTrustData(string fileName)
            {
                // On Win7SP1+, don't allow MD2 or MD4 signatures
                if ((Environment.OSVersion.Version.Major > 6) ||
                    ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor > 1)) ||
                    ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor == 1) && (!String.IsNullOrEmpty(Environment.OSVersion.ServicePack))))
                {
                    this.ProvFlags |= WinTrustDataProvFlags.DisableMD2andMD4;
                }

                WinTrustFileInfo wtfiData = new WinTrustFileInfo(fileName);
                // The file-info struct is marshalled into its own unmanaged block because
                // WINTRUST_DATA holds it by pointer when the union choice is File.
                this.FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(wtfiData, FileInfoPtr, false);
                // The path buffer is freed with this struct, not with the wrapper, which nothing
                // holds from here.
                GC.SuppressFinalize(wtfiData);
            }

            ~WinTrustData()
            {
                Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(FileInfoPtr, (int)Marshal.OffsetOf(typeof(WinTrustFileInfo), "pszFilePath")));
                Marshal.FreeCoTaskMem(FileInfoPtr);
            }
        }

        /// <summary>
        /// Passing INVALID_HANDLE_VALUE as the window tells WinVerifyTrust not to show any UI.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern WinVerifyTrustResult WinVerifyTrust(
            [In] IntPtr hwnd,
            [In] [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            [In] WinTrustData pWVTData);

        /// <summary>
        /// Verify a file's digital signature
        /// </summary>
        public static bool VerifyEmbeddedSignature(string fileName)
        {
            WinTrustData wtd = new WinTrustData(fileName);
            // StateAction is left at Ignore, so no verification state is kept that would need
            // closing.
            var result = WinVerifyTrust(INVALID_HANDLE_VALUE, new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2), wtd);
            // Until the call returns, wtd's finalizer must not free the file info it points to.
            GC.KeepAlive(wtd);
            // Any result other than Success, including an unsigned or missing file, counts as a
            // failure.
            return result == WinVerifyTrustResult.Success;
        }
    }
}
