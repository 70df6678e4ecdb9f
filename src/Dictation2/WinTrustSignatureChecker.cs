/*
 * Confirms that a file on disk has a signature that WinVerifyTrust accepts and that the signer
 * certificate matches the expected names. WriteEntry checks its arguments, then
 * GetSignerCertificate runs a verify call that keeps state, walks the provider data to the first
 * signer's certificate, and closes that state. The certificate's subject and issuer then go to
 * EnsureSignerMatches. The name checks are static and keep no state: an exact subject match, an
 * issuer match that can fall back to a numbered-name pattern, and a quote-aware search of the
 * subject for one attribute. Signature and name failures reach the caller as InvalidDataException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Dictation2
{
    internal sealed class WinTrustSignatureChecker : App.Licensing.ILogSink
    {
        /// <summary>
        /// The block that FileInfoPointer points to: its size, then a pointer to the UTF-16 path.
        /// Only the path is set, and the other fields stay zero.
        /// </summary>
        private struct WinTrustFileInfo
        {
            internal uint StructSize;

            internal nint FilePath;

            internal nint FileHandle;

            internal nint Reserved;
        }

        /// <summary>
        /// Passed by reference, so field order and sizes must match the native layout; the verify
        /// call writes StateData back into it.
        /// </summary>
        private struct WinTrustData
        {
            internal uint StructSize;

            internal nint PolicyCallbackData;

            internal nint SipClientData;

            internal uint UiChoice;

            internal uint RevocationChecks;

            internal uint UnionChoice;

            internal nint FileInfoPointer;

            internal uint StateAction;

            internal nint StateData;

            internal nint UrlReference;

            internal uint ProviderFlags;

            internal uint UiContext;

            internal nint SignatureSettings;
        }

        /// <summary>
        /// One element of the array at SignerDataPointer; only CertContextPointer, the native
        /// certificate context, is read.
        /// </summary>
        private struct ProviderCertificateInfo
        {
            internal uint Size;

            internal nint CertContextPointer;
        }

        /// <summary>
        /// Read from the signer lookup's result. After Size, two uints cover eight bytes, and
        /// SignerCount is then taken as the length of the array at SignerDataPointer.
        /// </summary>
        private struct WinTrustCatalogInfo
        {
            internal uint Size;

            internal uint Flags;

            internal uint Reserved;

            internal uint SignerCount;

            internal nint SignerDataPointer;
        }

        /// <summary>
        /// Parsed from a string-table entry when the type initializes; GetSignerCertificate copies
        /// it into a local because WinVerifyTrust takes it by ref.
        /// </summary>
        private static readonly Guid ActionGenericVerifyV2 = new Guid(Strings.StringTable.arH());

        private const uint UiNone = 2u;

        private const uint RevokeNone = 0u;

        private const uint ChoiceFile = 1u;

        private const uint StateActionVerify = 1u;

        private const uint StateActionClose = 2u;

        private const uint CacheOnlyUrlRetrieval = 4096u;

        private const uint DisableMd2Md4 = 8192u;

        /// <summary>
        /// Reports failure only by throwing. A blank, relative or missing path and any signature or
        /// name mismatch throw InvalidDataException, and a call with neither subject nor attribute
        /// value throws ArgumentException. An issuer alone therefore cannot identify the signer.
        /// </summary>
        public void WriteEntry(string filePath, string expectedSubject, string expectedIssuer, string expectedAttributeValue)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !Path.IsPathRooted(filePath) || !File.Exists(filePath))
                throw new InvalidDataException(Strings.StringTable.ara());

            if (string.IsNullOrWhiteSpace(expectedSubject) && string.IsNullOrWhiteSpace(expectedAttributeValue))
                throw new ArgumentException(Strings.StringTable.arB(), Strings.StringTable.arb());

            // This is outside the try, so an exception from it is not wrapped.
            string fullPath = Path.GetFullPath(filePath);
            try
            {
                using X509Certificate2 certificate = GetSignerCertificate(fullPath);
                EnsureSignerMatches(certificate.Subject, certificate.Issuer, expectedSubject, expectedIssuer, expectedAttributeValue);
            }
            catch (InvalidDataException)
            {
                // Lookup and mismatch errors already carry their own message and pass through
                // unchanged; every other exception type is wrapped below.
                throw;
            }
            catch (Exception innerException)
            {
                throw new InvalidDataException(Strings.StringTable.arC(), innerException);
            }
        }

        /// <summary>
        /// Each check runs only when its expectation is non-null, so a null expectation turns that
        /// check off. For example, with subject and issuer null and an attribute value set, only
        /// the attribute search runs. The first failing check throws.
        /// </summary>
        internal static void EnsureSignerMatches(string subject, string issuer, string expectedSubject, string expectedIssuer, string expectedAttributeValue)
        {
            if ((expectedSubject is not null && !string.Equals(subject, expectedSubject, StringComparison.Ordinal))
                || (expectedIssuer is not null && !MatchesSubjectName(issuer, expectedIssuer))
                || (expectedAttributeValue is not null && !HasAttributeValue(subject, Strings.StringTable.arc(), expectedAttributeValue)))
            {
                throw new InvalidDataException(Strings.StringTable.arD());
            }
        }

        /// <summary>
        /// One sentinel expected value swaps exact ordinal equality for the numbered root-name
        /// pattern, so a single expectation can accept several issuers.
        /// </summary>
        internal static bool MatchesSubjectName(string name, string expected)
        {
            if (string.Equals(expected, Strings.StringTable.La(), StringComparison.Ordinal))
                return IsTrustedRootName(name);

            return string.Equals(name, expected, StringComparison.Ordinal);
        }

        internal static bool IsTrustedRootName(string name)
        {
            return MatchesNumberedName(name, Strings.StringTable.ard())
                || MatchesNumberedName(name, Strings.StringTable.arE());
        }

        /// <summary>
        /// Accepts exactly prefix, two ASCII digits, then suffix. With prefix P and suffix S, P07S
        /// matches, P7S and P123S fail on length, and P0xS fails the digit test. Checking the
        /// length first guarantees that both indexed characters exist.
        /// </summary>
        private static bool MatchesNumberedName(string name, string prefix)
        {
            string suffix = Strings.StringTable.are();
            if (name is null || name.Length != prefix.Length + 2 + suffix.Length
                || !name.StartsWith(prefix, StringComparison.Ordinal)
                || !name.EndsWith(suffix, StringComparison.Ordinal))
            {
                return false;
            }

            char first = name[prefix.Length];
            char second = name[prefix.Length + 1];
            return first >= '0'
                && first <= '9'
                && second >= '0'
                && second <= '9';
        }

        /// <summary>
        /// Splits the name at commas outside double quotes and returns true when any part's key
        /// equals attribute (ordinal, so case matters) and its value equals expectedValue. For
        /// CN=A, O="B, C" the parts are CN=A and O="B, C", and the O value is compared without its
        /// outer quotes.
        /// </summary>
        private static bool HasAttributeValue(string distinguishedName, string attribute, string expectedValue)
        {
            if (distinguishedName is null)
                return false;

            int start = 0;
            bool inQuotes = false;
            // The loop runs one step past the end, so the last part is still handled even though
            // no comma follows it.
            for (int i = 0; i <= distinguishedName.Length; i++)
            {
                bool atEnd = i == distinguishedName.Length;
                // A quote only flips the state and is never a split point; a doubled quote flips
                // it twice and leaves it unchanged.
                if (!atEnd && distinguishedName[i] == '"')
                    inQuotes = !inQuotes;
                else if (atEnd || (distinguishedName[i] == ',' && !inQuotes))
                {
                    string part = distinguishedName.Substring(start, i - start).Trim();
                    int separator = part.IndexOf('=');
                    // A separator above zero skips parts with no '=' or with an empty key.
                    if (separator > 0 && string.Equals(part.Substring(0, separator).Trim(), attribute, StringComparison.Ordinal))
                    {
                        string value = part.Substring(separator + 1).Trim();
                        // Outer quotes are removed only when both ends have one; the table-defined
                        // replacement then runs on the inner text.
                        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                            value = value.Substring(1, value.Length - 2).Replace(Strings.StringTable.IH(), Strings.StringTable.GetString55());

                        if (string.Equals(value, expectedValue, StringComparison.Ordinal))
                            return true;
                    }

                    // The next part starts after the comma; at the end this value is no longer
                    // read.
                    start = i + 1;
                }
            }

            return false;
        }

        /// <summary>
        /// Loading is restricted to System32, so wintrust.dll is taken from the system directory.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true, EntryPoint = "WinVerifyTrust")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        private static extern int WinVerifyTrust(nint windowHandle, [global::System.Runtime.InteropServices.In] ref Guid actionId, [global::System.Runtime.InteropServices.In][global::System.Runtime.InteropServices.Out] ref WinTrustData data);

        [global::System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true, EntryPoint = "WTHelperProvDataFromStateData")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        private static extern nint WTHelperProvDataFromStateData(nint stateData);

        [global::System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true, EntryPoint = "WTHelperGetProvSignerFromChain")]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        private static extern nint WTHelperGetProvSignerFromChain(nint providerData, uint signerIndex, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

        /// <summary>
        /// Returns the first signer's certificate once WinVerifyTrust has accepted the file. The
        /// path and file-info block live in native memory for the call, and the finally frees them.
        /// The finally also closes the verification state whenever StateData was set, including on
        /// throw paths.
        /// </summary>
        private static X509Certificate2 GetSignerCertificate(string filePath)
        {
            IntPtr pathPointer = IntPtr.Zero;
            IntPtr fileInfoPointer = IntPtr.Zero;
            WinTrustData data = default(WinTrustData);
            Guid actionId = ActionGenericVerifyV2;
            try
            {
                // The file-info block holds only a pointer, so the path is copied into native
                // UTF-16 memory first.
                pathPointer = Marshal.StringToCoTaskMemUni(filePath);
                WinTrustFileInfo file = default(WinTrustFileInfo);
                file.StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
                file.FilePath = pathPointer;
                fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                // fDeleteOld is false because the block is new and holds nothing to release.
                Marshal.StructureToPtr(file, fileInfoPointer, fDeleteOld: false);
                data.StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
                // 2 means no UI, 0 means no revocation checks, 1 selects the file-info member, and
                // state action 1 verifies and keeps state for the signer lookup.
                data.UiChoice = 2u;
                data.RevocationChecks = 0u;
                data.UnionChoice = 1u;
                data.FileInfoPointer = fileInfoPointer;
                data.StateAction = 1u;
                // 0x3000 is 0x1000 | 0x2000, the CacheOnlyUrlRetrieval and DisableMd2Md4 flags.
                data.ProviderFlags = 0x3000u;
                // A window handle of -1 tells WinVerifyTrust that there is no interactive user, so
                // no dialog can appear.
                int result = WinVerifyTrust(new IntPtr(-1), ref actionId, ref data);
                // Any non-zero status is a rejection; casting to uint prints a negative status as
                // an unsigned number.
                if (result != 0)
                    throw new InvalidDataException(Strings.StringTable.arF() + ((uint)result).ToString(Strings.StringTable.oj()) + Strings.StringTable.oK());

                IntPtr providerData = WTHelperProvDataFromStateData(data.StateData);
                // The chain lookup runs only with non-zero provider data, and a zero from either
                // call ends in the throw below.
                IntPtr signerPointer = ((providerData == IntPtr.Zero) ? IntPtr.Zero : WTHelperGetProvSignerFromChain(providerData, 0u, false, 0u));
                if (signerPointer == IntPtr.Zero)
                    throw new InvalidDataException(Strings.StringTable.arf());

                WinTrustCatalogInfo signer = (WinTrustCatalogInfo)Marshal.PtrToStructure(signerPointer, typeof(WinTrustCatalogInfo));
                // An empty array or a null pointer would make the next read invalid.
                if (signer.SignerCount == 0 || signer.SignerDataPointer == IntPtr.Zero)
                    throw new InvalidDataException(Strings.StringTable.arG());

                ProviderCertificateInfo certificateInfo = (ProviderCertificateInfo)Marshal.PtrToStructure(signer.SignerDataPointer, typeof(ProviderCertificateInfo));
                if (certificateInfo.CertContextPointer == IntPtr.Zero)
                    throw new InvalidDataException(Strings.StringTable.arg());

                // The certificate is built here, before the finally closes the verification state.
                return new X509Certificate2(certificateInfo.CertContextPointer);
            }
            finally
            {
                // The close call reuses data, which still points at the file-info block, so that
                // block and the path are freed only afterwards.
                if (data.StateData != IntPtr.Zero)
                {
                    data.StateAction = 2u;
                    WinVerifyTrust(new IntPtr(-1), ref actionId, ref data);
                }

                if (fileInfoPointer != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(fileInfoPointer);

                if (pathPointer != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pathPointer);
            }
        }
    }
}
