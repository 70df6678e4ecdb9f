/*
 * Checks and prepares an on-disk native runtime layout. Relative file lists become
 * case-insensitive indexes, and directory trees are walked so they hold exactly the expected files
 * with no reparse points on the way. Selected files go to a signature port (ILogSink), and target
 * paths go with expected sizes and digests to a transfer port (IUploadService). Install, verify
 * and purge roots pass through NormalizeRoot, and child paths go through ResolveChildFile or
 * ResolveChildDirectory, which keep results under the root. The classification string picks a
 * plain or an accelerator file set, and GetFileListFor, InstallCudaCore and InstallRuntimeCore
 * share one naming rule, so they must change together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Dictation2;
using Strings;

namespace App.Licensing
{
	/// <summary>
	/// Every member is static and the only stored data are constants and read-only arrays, so
	/// methods share no mutable state and can be called in any order. Each check either returns
	/// normally or throws, mostly InvalidDataException for layout or content problems and
	/// ArgumentException for bad arguments.
	/// </summary>
	internal static class CudaInstaller
	{
		/// <summary>
		/// These are Win32 GetDriveType return codes for an unknown drive, a path with no root
		/// directory and a network drive. RejectReservedFlags rejects the same three numeric
		/// values.
		/// </summary>
		private const uint DriveUnknown = 0u;
		private const uint DriveNoRootDirectory = 1u;
		private const uint DriveRemote = 4u;

		internal const string VendorCertificateSubject = "CN=SELRIFEN, O=SELRIFEN, L=Exampleville, C=FR";
		internal const string IdVerifiedAocCaPrefix = "CN=Microsoft ID Verified CS AOC CA ";
		internal const string IdVerifiedEocCaPrefix = "CN=Microsoft ID Verified CS EOC CA ";
		internal const string MicrosoftIssuerSuffix = ", O=Microsoft Corporation, C=US";
		internal const string IdVerifiedCaPattern = "CN=Microsoft ID Verified CS (AOC|EOC) CA NN, O=Microsoft Corporation, C=US";
		internal const string MicrosoftOrganization = "Microsoft Corporation";
		internal const string WindowsCertificateSubject = "CN=Microsoft Windows, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";
		internal const string WindowsProductionPcaSubject = "CN=Microsoft Windows Production PCA 2011, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";
		internal const string WindowsCompatibilityPublisherSubject = "CN=Microsoft Windows Software Compatibility Publisher, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";
		internal const string WindowsThirdPartyCaSubject = "CN=Microsoft Windows Third Party Component CA 2013, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";
		internal const string NvidiaOrganization = "NVIDIA Corporation";
		internal const string LunarGOrganization = "LunarG, Inc.";
		/// <summary>
		/// Each runtime library has a relative path, a size in bytes and a 64-character hex digest.
		/// The sizes feed CudaRuntimeFiles below, while the digests passed there are read from the
		/// string table.
		/// </summary>
		internal const string CublasLibraryPath = "cuda/runtime-cuda12/cublas64_12.dll";
		internal const long CublasLibrarySize = 102518272L;
		internal const string CublasLibraryHash = "90052a83efd1b57a8e3616a6590b335855f81b814a4f16eecb7b5bf6d1b1d4eb";
		internal const string CublasLtLibraryPath = "cuda/runtime-cuda12/cublasLt64_12.dll";
		internal const long CublasLtLibrarySize = 668669952L;
		internal const string CublasLtLibraryHash = "c3a05ea244c937314afec09f87b91f814c7e27977681f6c67eb51bb06ced3a4a";
		internal const string CudartLibraryPath = "cuda/runtime-cuda12/cudart64_12.dll";
		internal const long CudartLibrarySize = 583680L;
		internal const string CudartLibraryHash = "760c38928bbe5759f7b31ed6692599eb7ec83cedd5702e84c2b72028a89837e1";
		internal const string SileroModelFileName = "ggml-silero-v6.2.0.bin";
		internal const long SileroModelSize = 885098L;
		internal const string SileroModelHash = "2aa269b785eeb53a82983a20501ddf7c1d9c48e33ab63a41391ac6c9f7fb6987";

		/// <summary>
		/// This is the complete file set for VerifyInstallFolder, PurgeInstallFolder and
		/// VerifyInstallFilesCore. VerifyInstallFilesCore also signature-checks the first, fourth,
		/// fifth, seventh and eighth entries one by one.
		/// </summary>
		private static readonly string[] RequiredFiles = new string[]
		{
			StringTable.GetString1180(),
			StringTable.GetString1237(),
			StringTable.GetString1238(),
			StringTable.GetString1181(),
			StringTable.GetString1182(),
			StringTable.GetString1239(),
			StringTable.GetString1183(),
			StringTable.GetString1184()
		};

		/// <summary>
		/// Every GetFileListFor result starts with these files. VerifyStagingRoot also requires
		/// exactly these plain files at the root. The first entry is the one signature-checked by
		/// the install paths, and the second is the model transfer target.
		/// </summary>
		private static readonly string[] SharedFiles = new string[]
		{
			StringTable.GetString508(),
			StringTable.GetString1240(),
			StringTable.GetString511(),
			StringTable.GetString1241(),
			StringTable.GetString1242(),
			StringTable.GetString510()
		};

		/// <summary>
		/// These are added only for accelerator classifications. Their first three entries are also
		/// the targets listed in CudaRuntimeFiles.
		/// </summary>
		private static readonly string[] AcceleratorFiles = new string[]
		{
			StringTable.GetString1243(),
			StringTable.GetString1244(),
			StringTable.GetString1245(),
			StringTable.GetString1246(),
			StringTable.GetString1247()
		};

		/// <summary>
		/// This is the whitelist of component names, compared ordinally and case-sensitively by
		/// IsKnownComponent.
		/// </summary>
		private static readonly string[] KnownComponents = new string[]
		{
			StringTable.GetString1248(),
			StringTable.GetString1249(),
			StringTable.GetString1250(),
			StringTable.GetString1251(),
			StringTable.GetString1252()
		};

		/// <summary>
		/// RejectBlockedPaths passes each of these keys to the probe, and any key the probe reports
		/// valid aborts verification.
		/// </summary>
		private static readonly string[] BlockedProbeKeys = new string[]
		{
			StringTable.GetString1253(),
			StringTable.GetString1254(),
			StringTable.GetString1255(),
			StringTable.GetString1256()
		};

		/// <summary>
		/// Pairs each of the first three accelerator files with its byte size and digest;
		/// DownloadExpectedFiles hands them to the transfer port in this order.
		/// </summary>
		private static readonly ExpectedFile[] CudaRuntimeFiles = new ExpectedFile[]
		{
			new ExpectedFile(StringTable.GetString1243(), CublasLibrarySize, StringTable.GetString1257()),
			new ExpectedFile(StringTable.GetString1244(), CublasLtLibrarySize, StringTable.GetString1258()),
			new ExpectedFile(StringTable.GetString1245(), CudartLibrarySize, StringTable.GetString1259())
		};

		/// <summary>
		/// A single entry targeting the second shared file, transferred after every successful
		/// install check.
		/// </summary>
		private static readonly ExpectedFile[] ModelFiles = new ExpectedFile[]
		{
			new ExpectedFile(StringTable.GetString1240(), SileroModelSize, StringTable.GetString1260())
		};

		/// <summary>
		/// The attribute restricts where kernel32 is loaded from to the system directory.
		/// NormalizeRoot passes a path root such as "C:\" and feeds the result to
		/// RejectReservedFlags.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", ExactSpelling = true, CharSet = CharSet.Unicode)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		private static extern uint GetDriveType(string path);

		internal static string[] GetRequiredFiles()
		{
			// Returns a copy so callers cannot alter the static array that verification and
			// purging rely on.
			return (string[])CudaInstaller.RequiredFiles.Clone();
		}

		/// <summary>
		/// Builds the exact relative file list for a classification: SharedFiles plus two files
		/// named from a prefix, the classification and two suffixes. Returns null for blank input,
		/// or for a value that is neither of the two plain classifications nor the accelerator
		/// prefix followed by a known component. The callers shown here turn null into
		/// InvalidDataException.
		/// </summary>
		internal static string[] GetFileListFor(string accelerationClassification)
		{
			if (string.IsNullOrWhiteSpace(accelerationClassification))
			{
				return null;
			}
			List<string> list = new List<string>(CudaInstaller.SharedFiles);
			// Plain classifications match ignoring case and are lowercased into the file names, so
			// any casing of the input yields the same list.
			if (string.Equals(accelerationClassification, StringTable.GetString703(), StringComparison.OrdinalIgnoreCase) || string.Equals(accelerationClassification, StringTable.GetString1125(), StringComparison.OrdinalIgnoreCase))
			{
				string text = accelerationClassification.ToLowerInvariant();
				list.Add(StringTable.GetString1126() + text + StringTable.GetString1127());
				list.Add(StringTable.GetString1126() + text + StringTable.GetString1128());
				return list.ToArray();
			}
			if (!accelerationClassification.StartsWith(StringTable.GetString1129(), StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			// Only the prefix is matched ignoring case; the remaining component name must equal a
			// KnownComponents entry exactly, case included.
			string componentName = accelerationClassification.Substring(StringTable.GetString1129().Length);
			if (!CudaInstaller.IsKnownComponent(componentName))
			{
				return null;
			}
			list.AddRange(CudaInstaller.AcceleratorFiles);
			// Accelerator names keep the component as given, unlike the lowercased plain case.
			// InstallCudaCore and InstallRuntimeCore rebuild these names, so a change here must be
			// mirrored there.
			list.Add(StringTable.GetString1130() + componentName + StringTable.GetString1127());
			list.Add(StringTable.GetString1130() + componentName + StringTable.GetString1128());
			return list.ToArray();
		}

		/// <summary>
		/// Accepts either a directory or a path ending in the backend DLL leaf and returns the
		/// containing directory without trailing separators. Example with leaf "backend.dll": an
		/// existing "D:\rt\" gives "D:\rt", and "D:\rt\backend.dll" also gives "D:\rt", even if
		/// that file is absent, because only the name is compared.
		/// </summary>
		internal static string ResolveDirectoryPath(string seed, string gpuBackendDllLeaf)
		{
			if (string.IsNullOrWhiteSpace(seed) || string.IsNullOrWhiteSpace(gpuBackendDllLeaf))
			{
				throw new ArgumentException(StringTable.GetString1131());
			}
			string fullPath = Path.GetFullPath(seed.Trim());
			if (Directory.Exists(fullPath))
			{
				return fullPath.TrimEnd(new char[]
				{
					Path.DirectorySeparatorChar,
					Path.AltDirectorySeparatorChar
				});
			}
			// A non-directory seed must end with the DLL leaf; any other name, including a missing
			// directory, throws here.
			if (!string.Equals(Path.GetFileName(fullPath), gpuBackendDllLeaf, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException(StringTable.GetString1132());
			}
			// GetDirectoryName returns null for a bare root, which the next check rejects.
			string directoryName = Path.GetDirectoryName(fullPath);
			if (string.IsNullOrWhiteSpace(directoryName))
			{
				throw new InvalidDataException(StringTable.GetString1133());
			}
			return Path.GetFullPath(directoryName).TrimEnd(new char[]
			{
				Path.DirectorySeparatorChar,
				Path.AltDirectorySeparatorChar
			});
		}

		/// <summary>
		/// Maps a classification to its version directory name. The two plain values return
		/// themselves. The third table value requires that base subdirectory to contain exactly one
		/// directory matching the search pattern, whose name minus its first two characters is a
		/// known component; the result is the accelerator prefix plus that component.
		/// </summary>
		internal static string ResolveVersionDirectory(string activeBaseDirectory, string accelerationClassification)
		{
			// A null classification is treated as empty, so it reaches the throw below; matching
			// ignores surrounding spaces and case.
			string text = (accelerationClassification ?? string.Empty).Trim().ToLowerInvariant();
			if (text == StringTable.GetString703())
			{
				return StringTable.GetString703();
			}
			if (text == StringTable.GetString1125())
			{
				return StringTable.GetString1125();
			}
			if (text != StringTable.GetString1134())
			{
				throw new InvalidDataException(StringTable.GetString1135());
			}
			string path = Path.Combine(Path.GetFullPath(activeBaseDirectory), StringTable.GetString1134());
			// A missing subdirectory or one that is a reparse point throws before anything inside
			// it is listed.
			if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			{
				throw new InvalidDataException(StringTable.GetString1136());
			}
			string result = null;
			// Only top-level directories matching the pattern are inspected; other entries in the
			// subdirectory are not checked here.
			string[] directories = Directory.GetDirectories(path, StringTable.GetString1137(), SearchOption.TopDirectoryOnly);
			for (int i = 0; i < directories.Length; i++)
			{
				if ((File.GetAttributes(directories[i]) & FileAttributes.ReparsePoint) != (FileAttributes)0)
				{
					throw new InvalidDataException(StringTable.GetString1138());
				}
				string fileName = Path.GetFileName(directories[i]);
				// Names of two characters or fewer give an empty component, which IsKnownComponent
				// rejects.
				string text2 = ((fileName.Length > 2) ? fileName.Substring(2) : string.Empty);
				// A second matching directory fails because result is already set, so exactly one
				// is accepted; finding none is caught after the loop.
				if (!CudaInstaller.IsKnownComponent(text2) || result != null)
				{
					throw new InvalidDataException(StringTable.GetString1139());
				}
				result = text2;
			}
			if (result == null)
			{
				throw new InvalidDataException(StringTable.GetString1140());
			}
			return StringTable.GetString1129() + result;
		}

		/// <summary>
		/// Strict verification of the RequiredFiles layout, with the Windows trust checker as the
		/// signature port.
		/// </summary>
		internal static void VerifyInstallation(string operationProcessDirectory)
		{
			CudaInstaller.VerifyInstallFilesCore(operationProcessDirectory, new WinTrustSignatureChecker(), CudaInstaller.VerificationMode.Strict);
		}

		/// <summary>
		/// Same check in Relaxed mode: the GetString515 file is left out of the expected set, so if
		/// that file is present the walk fails.
		/// </summary>
		internal static void VerifyCudaInstallation(string hashedBaseDirectory)
		{
			CudaInstaller.VerifyInstallFilesRelaxed(hashedBaseDirectory, new WinTrustSignatureChecker());
		}

		/// <summary>
		/// Strict layout check against the classification's file list, without runtime library
		/// transfer and without cancellation.
		/// </summary>
		internal static void InstallCudaStrict(string hashedBaseDirectory, string accelerationClassification)
		{
			CudaInstaller.InstallCudaCore(hashedBaseDirectory, accelerationClassification, new WinTrustSignatureChecker(), new SignatureValidator(), CancellationToken.None, false, CudaInstaller.VerificationMode.Strict);
		}

		internal static void InstallCudaRelaxed(string hashedBaseDirectory, string accelerationClassification)
		{
			CudaInstaller.InstallCudaRelaxedChecked(hashedBaseDirectory, accelerationClassification, new WinTrustSignatureChecker(), new SignatureValidator(), CancellationToken.None, false);
		}

		/// <summary>
		/// Unlike the two wrappers above, this goes through InstallRuntimeCore. That method checks
		/// the staged tree by shape rather than against an exact list, and it always transfers
		/// runtime libraries for accelerator classifications.
		/// </summary>
		internal static void InstallCudaDefault(string hashedBaseDirectory, string accelerationClassification)
		{
			CudaInstaller.InstallRuntimeCore(hashedBaseDirectory, accelerationClassification, new WinTrustSignatureChecker(), new SignatureValidator(), CancellationToken.None);
		}

		internal static void InstallDefaultModel(string hashedBaseDirectory)
		{
			CudaInstaller.InstallModel(hashedBaseDirectory, new WinTrustSignatureChecker(), new SignatureValidator(), CancellationToken.None);
		}

		/// <summary>
		/// The root must pass VerifyStagingRoot and its signed shared file must pass the port
		/// before the model entry is handed to the transfer port, so any failure throws before a
		/// transfer starts.
		/// </summary>
		internal static void InstallModel(string process, ILogSink processVerificationPort, IUploadService fileDownloadPort, CancellationToken cancellationToken)
		{
			if (processVerificationPort == null || fileDownloadPort == null)
			{
				throw new ArgumentException(StringTable.GetString1141());
			}
			// NormalizeRoot strips trailing separators, which ResolveChildFile's prefix test
			// needs.
			string text = CudaInstaller.NormalizeRoot(process);
			CudaInstaller.VerifyStagingRoot(text);
			CudaInstaller.VerifySignedFile(CudaInstaller.ResolveChildFile(text, StringTable.GetString508()), processVerificationPort);
			CudaInstaller.DownloadExpectedFiles(text, CudaInstaller.ModelFiles, fileDownloadPort, cancellationToken);
		}

		internal static void VerifyRuntimeFile(string process)
		{
			CudaInstaller.VerifySignedFile(process, new WinTrustSignatureChecker());
		}

		/// <summary>
		/// Checks that the path is absolute, exists as a file and is not itself a reparse point,
		/// then calls the port with the same two expected values VerifyVendorFile uses. There is no
		/// containment check here, so callers pass a path already resolved under a root.
		/// </summary>
		internal static void VerifySignedFile(string process, ILogSink processVerificationPort)
		{
			if (processVerificationPort == null || string.IsNullOrWhiteSpace(process) || !Path.IsPathRooted(process))
			{
				throw new ArgumentException(StringTable.GetString1142());
			}
			string fullPath = Path.GetFullPath(process);
			if (!File.Exists(fullPath) || (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			{
				throw new InvalidDataException(StringTable.GetString1143());
			}
			processVerificationPort.WriteEntry(fullPath, StringTable.GetString1144(), StringTable.GetString1145(), null);
		}

		/// <summary>
		/// Tries the system directory first, then a fixed subfolder of Program Files. The first
		/// candidate that exists is verified and returned as a full path. If verification of that
		/// candidate fails, the exception propagates instead of moving on to the next candidate; if
		/// no candidate exists, FileNotFoundException is thrown.
		/// </summary>
		internal static string LocateSystemLibrary()
		{
			List<string> list = new List<string>();
			string systemDirectory = Environment.SystemDirectory;
			if (!string.IsNullOrWhiteSpace(systemDirectory))
			{
				list.Add(Path.Combine(systemDirectory, StringTable.GetString1146()));
			}
			string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			if (!string.IsNullOrWhiteSpace(folderPath))
			{
				list.Add(Path.Combine(folderPath, StringTable.GetString1147(), StringTable.GetString1148(), StringTable.GetString1146()));
			}
			WinTrustSignatureChecker signatureChecker = new WinTrustSignatureChecker();
			foreach (string text in list)
			{
				if (File.Exists(text))
				{
					CudaInstaller.VerifyLibraryWithFallback(text, signatureChecker);
					return Path.GetFullPath(text);
				}
			}
			throw new FileNotFoundException(StringTable.GetString1149());
		}

		internal static string GetDefaultSearchPath()
		{
			// A null path makes BuildSearchPath return the normalized system directory alone.
			return CudaInstaller.GetSearchPath(null);
		}

		internal static string GetSearchPath(string environmentPath)
		{
			return CudaInstaller.BuildSearchPath(Environment.SystemDirectory, environmentPath);
		}

		internal static void PrepareProcess(ProcessStartInfo startInfo)
		{
			CudaInstaller.PrepareProcessWithPath(startInfo, null);
		}

		/// <summary>
		/// UseShellExecute must be false because EnvironmentVariables is only applied to processes
		/// started without the shell. The search-path variable is set before inherited variables
		/// are filtered, so any variable set at that point whose name matches a filter rule would
		/// be stripped as well.
		/// </summary>
		internal static void PrepareProcessWithPath(ProcessStartInfo startInfo, string requestEnvironmentPath)
		{
			if (startInfo == null || startInfo.UseShellExecute)
			{
				throw new ArgumentException(StringTable.GetString1150(), StringTable.GetString1151());
			}
			startInfo.EnvironmentVariables[StringTable.GetString1152()] = CudaInstaller.GetSearchPath(requestEnvironmentPath);
			CudaInstaller.RemoveInheritedVariables(startInfo);
		}

		/// <summary>
		/// The extra variable is written after PrepareProcessWithPath has filtered the environment,
		/// so the filter cannot remove it.
		/// </summary>
		internal static void PrepareProcessFlagged(ProcessStartInfo startInfo, string requestEnvironmentPath, bool requestEncoderProcess)
		{
			CudaInstaller.PrepareProcessWithPath(startInfo, requestEnvironmentPath);
			if (!requestEncoderProcess)
			{
				return;
			}
			startInfo.EnvironmentVariables[StringTable.GetString1153()] = StringTable.GetString1154();
		}

		/// <summary>
		/// Matching ignores case and covers six prefixes and one exact name. Keys are gathered
		/// first and removed in a second pass, because removing entries while enumerating the key
		/// collection would invalidate the enumerator.
		/// </summary>
		private static void RemoveInheritedVariables(ProcessStartInfo startInfo)
		{
			List<string> list = new List<string>();
			foreach (string text in startInfo.EnvironmentVariables.Keys)
			{
				if (text.StartsWith(StringTable.GetString1155(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.GetString1156(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.GetString1157(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.GetString1158(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.GetString1159(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.GetString1160(), StringComparison.OrdinalIgnoreCase) || string.Equals(text, StringTable.GetString1161(), StringComparison.OrdinalIgnoreCase))
				{
					list.Add(text);
				}
			}
			foreach (string name in list)
			{
				startInfo.EnvironmentVariables.Remove(name);
			}
		}

		/// <summary>
		/// Puts the normalized process path before the system directory, joined by the platform
		/// path separator. Example on Windows: "D:\tools\" and "C:\Windows\System32" give
		/// "D:\tools;C:\Windows\System32". A blank process path, or one equal to the system
		/// directory ignoring case, gives the system directory alone. Both directories must exist.
		/// </summary>
		internal static string BuildSearchPath(string systemDirectory, string processPath)
		{
			string text = CudaInstaller.NormalizeRoot(systemDirectory);
			if (!Directory.Exists(text))
			{
				throw new InvalidDataException(StringTable.GetString1162());
			}
			if (string.IsNullOrWhiteSpace(processPath))
			{
				return text;
			}
			string text2 = CudaInstaller.NormalizeRoot(processPath);
			if (!Directory.Exists(text2))
			{
				throw new InvalidDataException(StringTable.GetString1163());
			}
			if (string.Equals(text2, text, StringComparison.OrdinalIgnoreCase))
			{
				return text;
			}
			return text2 + Path.PathSeparator + text;
		}

		/// <summary>
		/// The library's name, reparse and signature checks run before its version resource is
		/// read. The registry probe runs last and must report none of the blocked keys.
		/// </summary>
		internal static void VerifySystemFileVersion()
		{
			string text = CudaInstaller.NormalizeRoot(Environment.SystemDirectory);
			string text2 = Path.Combine(text, StringTable.GetString1164());
			CudaInstaller.VerifyLibraryFile(text2, new WinTrustSignatureChecker());
			FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(text2);
			CudaInstaller.RequireMinimumVersion(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart);
			CudaInstaller.RejectBlockedPaths(new CurrentUserRegistryProbe());
		}

		/// <summary>
		/// The minimum accepted version is 1.3.234, and later parts are compared only when the
		/// earlier ones are equal. Examples: 1.3.233 and 0.9.999 fail, while 1.3.234, 1.4.0 and
		/// 2.0.0 pass.
		/// </summary>
		internal static void RequireMinimumVersion(int major, int minor, int build)
		{
			if (major < 1 || (major == 1 && minor < 3) || (major == 1 && minor == 3 && build < 234))
			{
				throw new InvalidDataException(StringTable.GetString1165());
			}
		}

		/// <summary>
		/// Any key the probe reports valid aborts with a message naming that key.
		/// </summary>
		internal static void RejectBlockedPaths(ITokenValidator moduleExportPort)
		{
			if (moduleExportPort == null)
			{
				throw new ArgumentNullException(StringTable.GetString1166());
			}
			try
			{
				foreach (string key in CudaInstaller.BlockedProbeKeys)
				{
					if (moduleExportPort.IsValid(key))
					{
						throw new InvalidDataException(StringTable.GetString1167() + key + StringTable.GetString62());
					}
				}
			}
			catch (InvalidDataException)
			{
				// Rethrows unchanged so the message naming the blocked key is not wrapped; any
				// other exception from the probe becomes InvalidDataException with the original as
				// inner exception.
				throw;
			}
			catch (Exception ex)
			{
				throw new InvalidDataException(StringTable.GetString1168(), ex);
			}
		}

		/// <summary>
		/// Accepts only a path whose file name is the expected system library name. It then checks
		/// every path component for reparse points before calling the port with a single value in
		/// the fourth argument.
		/// </summary>
		internal static void VerifyLibraryFile(string process, ILogSink processVerificationPort)
		{
			if (processVerificationPort == null || string.IsNullOrWhiteSpace(process) || !Path.IsPathRooted(process))
			{
				throw new ArgumentException(StringTable.GetString1169());
			}
			string fullPath = Path.GetFullPath(process);
			if (!string.Equals(Path.GetFileName(fullPath), StringTable.GetString1164(), StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath) || (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			{
				throw new InvalidDataException(StringTable.GetString1170());
			}
			CudaInstaller.EnsureNoReparsePoints(fullPath);
			processVerificationPort.WriteEntry(fullPath, null, null, StringTable.GetString1171());
		}

		/// <summary>
		/// Same checks as VerifyLibraryFile for a different library name. If the port rejects the
		/// first fourth-argument value with InvalidDataException, it is called once more with a
		/// second value, and a failure there propagates; other exception types are not retried.
		/// </summary>
		internal static void VerifyLibraryWithFallback(string process, ILogSink processVerificationPort)
		{
			if (processVerificationPort == null || string.IsNullOrWhiteSpace(process) || !Path.IsPathRooted(process))
			{
				throw new ArgumentException(StringTable.GetString1172());
			}
			string fullPath = Path.GetFullPath(process);
			if (!string.Equals(Path.GetFileName(fullPath), StringTable.GetString1146(), StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath) || (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			{
				throw new InvalidDataException(StringTable.GetString1173());
			}
			CudaInstaller.EnsureNoReparsePoints(fullPath);
			try
			{
				processVerificationPort.WriteEntry(fullPath, null, null, StringTable.GetString1174());
			}
			catch (InvalidDataException)
			{
				processVerificationPort.WriteEntry(fullPath, null, null, StringTable.GetString1147());
			}
		}

		/// <summary>
		/// Walks from the path root one component at a time and throws if any prefix, including the
		/// final item, is a reparse point. Example: "C:\a\b\c.dll" checks "C:\a", then "C:\a\b",
		/// then "C:\a\b\c.dll". File.GetAttributes throws for a missing component, so the whole
		/// path must exist.
		/// </summary>
		private static void EnsureNoReparsePoints(string absolutePath)
		{
			string pathRoot = Path.GetPathRoot(absolutePath);
			// Paths with no root, or paths starting with the table prefix, are rejected before any
			// attribute lookup.
			if (string.IsNullOrWhiteSpace(pathRoot) || absolutePath.StartsWith(StringTable.GetString1175(), StringComparison.Ordinal))
			{
				throw new InvalidDataException(StringTable.GetString1176());
			}
			string text = pathRoot;
			string text2 = absolutePath.Substring(pathRoot.Length);
			foreach (string text3 in text2.Split(new char[]
			{
				Path.DirectorySeparatorChar,
				Path.AltDirectorySeparatorChar
			}, StringSplitOptions.RemoveEmptyEntries))
			{
				text = Path.Combine(text, text3);
				if ((File.GetAttributes(text) & FileAttributes.ReparsePoint) != (FileAttributes)0)
				{
					throw new InvalidDataException(StringTable.GetString1177());
				}
			}
		}

		internal static void VerifyInstallFolder(string stagingDirectory)
		{
			CudaInstaller.VerifyLayout(stagingDirectory, CudaInstaller.RequiredFiles);
		}

		/// <summary>
		/// Both list-based variants, this one and PurgeFolderWithFileList, throw on an unknown
		/// classification before touching the disk.
		/// </summary>
		internal static void VerifyFolderWithFileList(string stagingDirectory, string accelerationClassification)
		{
			string[] array = CudaInstaller.GetFileListFor(accelerationClassification);
			if (array == null)
			{
				throw new InvalidDataException(StringTable.GetString1178());
			}
			CudaInstaller.VerifyLayout(stagingDirectory, array);
		}

		/// <summary>
		/// Deletes everything under the folder that RequiredFiles does not expect, keeping the
		/// Strict-mode extra file.
		/// </summary>
		internal static void PurgeInstallFolder(string installationDirectory)
		{
			CudaInstaller.PurgeLayout(installationDirectory, CudaInstaller.RequiredFiles);
		}

		internal static void PurgeFolderWithFileList(string installationDirectory, string accelerationClassification)
		{
			string[] array = CudaInstaller.GetFileListFor(accelerationClassification);
			if (array == null)
			{
				throw new InvalidDataException(StringTable.GetString1178());
			}
			CudaInstaller.PurgeLayout(installationDirectory, array);
		}

		internal static void VerifyInstallFiles(string stagingDirectory, ILogSink processVerificationPort)
		{
			CudaInstaller.VerifyInstallFilesCore(stagingDirectory, processVerificationPort, CudaInstaller.VerificationMode.Strict);
		}

		internal static void VerifyInstallFilesRelaxed(string installationDirectory, ILogSink processVerificationPort)
		{
			CudaInstaller.VerifyInstallFilesCore(installationDirectory, processVerificationPort, CudaInstaller.VerificationMode.Relaxed);
		}

		/// <summary>
		/// The layout must match the list exactly before any signature call is made. After that
		/// come one vendor check and four third-party checks, and the first failure stops the rest.
		/// </summary>
		private static void VerifyInstallFilesCore(string stagingDirectory, ILogSink processVerificationPort, CudaInstaller.VerificationMode layoutOrigin)
		{
			if (processVerificationPort == null)
			{
				throw new ArgumentNullException(StringTable.GetString1179());
			}
			// VerifyLayout returns the normalized root, and every later child lookup is resolved
			// against it.
			string text = CudaInstaller.VerifyLayout(stagingDirectory, CudaInstaller.RequiredFiles, layoutOrigin);
			CudaInstaller.VerifyVendorFile(text, StringTable.GetString1180(), processVerificationPort);
			string text2 = StringTable.GetString1181();
			string text3 = StringTable.GetString1182();
			string text4 = StringTable.GetString1183();
			string text5 = StringTable.GetString1184();
			string[] array = new string[]
			{
				text2,
				text3,
				text4,
				text5
			};
			for (int i = 0; i < array.Length; i++)
			{
				CudaInstaller.VerifyThirdPartyFile(text, array[i], processVerificationPort);
			}
		}

		/// <summary>
		/// Strict and relaxed entry points to InstallCudaCore that expose cancellation and the
		/// runtime-library flag to callers.
		/// </summary>
		internal static void InstallCudaChecked(string stagingDirectory, string accelerationClassification, ILogSink processVerificationPort, IUploadService fileDownloadPort, CancellationToken cancellationToken, bool includeRuntimeLibraries)
		{
			CudaInstaller.InstallCudaCore(stagingDirectory, accelerationClassification, processVerificationPort, fileDownloadPort, cancellationToken, includeRuntimeLibraries, CudaInstaller.VerificationMode.Strict);
		}

		internal static void InstallCudaRelaxedChecked(string installationDirectory, string accelerationClassification, ILogSink processVerificationPort, IUploadService fileDownloadPort, CancellationToken cancellationToken, bool includeRuntimeLibraries)
		{
			CudaInstaller.InstallCudaCore(installationDirectory, accelerationClassification, processVerificationPort, fileDownloadPort, cancellationToken, includeRuntimeLibraries, CudaInstaller.VerificationMode.Relaxed);
		}

		/// <summary>
		/// Verifies that the tree holds exactly the classification's file list, then
		/// signature-checks the shared binary and both classification files. It then passes the
		/// model entry to the transfer port, and the runtime libraries too, but only when requested
		/// and only for an accelerator classification. Targets go through ResolveChildFile, so each
		/// must already exist in the verified layout.
		/// </summary>
		private static void InstallCudaCore(string installationDirectory, string accelerationClassification, ILogSink processVerificationPort, IUploadService fileDownloadPort, CancellationToken cancellationToken, bool includeRuntimeLibraries, CudaInstaller.VerificationMode layoutOrigin)
		{
			if (processVerificationPort == null || fileDownloadPort == null)
			{
				throw new ArgumentException(StringTable.GetString1185());
			}
			string[] array = CudaInstaller.GetFileListFor(accelerationClassification);
			if (array == null)
			{
				throw new InvalidDataException(StringTable.GetString1178());
			}
			string text = CudaInstaller.VerifyLayout(installationDirectory, array, layoutOrigin);
			CudaInstaller.VerifyVendorFile(text, StringTable.GetString508(), processVerificationPort);
			string text2;
			// Rebuilds the stem exactly as GetFileListFor does, lowercasing only plain
			// classifications, so the two suffixed files resolve to entries already in the
			// verified list. The classification cannot be null here because GetFileListFor
			// accepted it.
			if (accelerationClassification.StartsWith(StringTable.GetString1129(), StringComparison.OrdinalIgnoreCase))
			{
				string text3 = accelerationClassification.Substring(StringTable.GetString1129().Length);
				text2 = StringTable.GetString1130() + text3;
			}
			else
			{
				text2 = StringTable.GetString1126() + accelerationClassification.ToLowerInvariant();
			}
			CudaInstaller.VerifyVendorFile(text, text2 + StringTable.GetString1127(), processVerificationPort);
			CudaInstaller.VerifyVendorFile(text, text2 + StringTable.GetString1128(), processVerificationPort);
			CudaInstaller.DownloadExpectedFiles(text, CudaInstaller.ModelFiles, fileDownloadPort, cancellationToken);
			if (includeRuntimeLibraries && accelerationClassification.StartsWith(StringTable.GetString1129(), StringComparison.OrdinalIgnoreCase))
			{
				CudaInstaller.DownloadExpectedFiles(text, CudaInstaller.CudaRuntimeFiles, fileDownloadPort, cancellationToken);
			}
		}

		/// <summary>
		/// Checks the staged tree by shape rather than against an exact list. The root may hold
		/// only shared files; next comes the accelerator or plain subtree; last, a version
		/// directory must hold exactly two signed files plus an optional marker. GetFileListFor is
		/// used only to reject unknown classifications, and its list is discarded.
		/// </summary>
		internal static void InstallRuntimeCore(string stagingDirectory, string accelerationClassification, ILogSink processVerificationPort, IUploadService fileDownloadPort, CancellationToken cancellationToken)
		{
			if (processVerificationPort == null || fileDownloadPort == null)
			{
				throw new ArgumentException(StringTable.GetString1186());
			}
			if (CudaInstaller.GetFileListFor(accelerationClassification) == null)
			{
				throw new InvalidDataException(StringTable.GetString1178());
			}
			string text = CudaInstaller.NormalizeRoot(stagingDirectory);
			CudaInstaller.VerifyStagingRoot(text);
			CudaInstaller.VerifySignedFile(CudaInstaller.ResolveChildFile(text, StringTable.GetString508()), processVerificationPort);
			// The accelerator branch both selects the subtree check and, after the model transfer,
			// adds the runtime library transfer.
			bool flag = accelerationClassification.StartsWith(StringTable.GetString1129(), StringComparison.OrdinalIgnoreCase);
			string text3;
			string rootRelativePath;
			if (flag)
			{
				string text2 = accelerationClassification.Substring(StringTable.GetString1129().Length);
				text3 = StringTable.GetString1130() + text2;
				CudaInstaller.VerifyAcceleratorLayout(text);
				// The accelerator runtime directory must hold exactly these three files; the
				// marker file allowed in the version directory is rejected here.
				string text4 = CudaInstaller.ResolveChildDirectory(text, StringTable.GetString1187());
				string[] array = new string[]
				{
					StringTable.GetString1188(),
					StringTable.GetString1189(),
					StringTable.GetString1190()
				};
				CudaInstaller.VerifyExactFileSet(text4, array, false);
			}
			else
			{
				text3 = StringTable.GetString1126() + accelerationClassification.ToLowerInvariant();
				CudaInstaller.VerifyCpuRuntimeLayout(text);
			}
			// The version directory name uses the same stem as GetFileListFor, and
			// ResolveChildDirectory requires it to exist under the root.
			rootRelativePath = CudaInstaller.ResolveChildDirectory(text, text3);
			string text5 = rootRelativePath;
			string[] array2 = new string[]
			{
				StringTable.GetString1191(),
				StringTable.GetString1192()
			};
			// The marker file is tolerated here, and each of the two named files must appear once.
			CudaInstaller.VerifyExactFileSet(text5, array2, true);
			CudaInstaller.VerifySignedFile(Path.Combine(rootRelativePath, StringTable.GetString1191()), processVerificationPort);
			CudaInstaller.VerifySignedFile(Path.Combine(rootRelativePath, StringTable.GetString1192()), processVerificationPort);
			CudaInstaller.DownloadExpectedFiles(text, CudaInstaller.ModelFiles, fileDownloadPort, cancellationToken);
			if (flag)
			{
				CudaInstaller.DownloadExpectedFiles(text, CudaInstaller.CudaRuntimeFiles, fileDownloadPort, cancellationToken);
			}
		}

		/// <summary>
		/// Checks cancellation before each entry and resolves each target under the root;
		/// ResolveChildFile throws if the entry is missing or would resolve outside the root.
		/// </summary>
		private static void DownloadExpectedFiles(string stagingDirectory, IEnumerable<CudaInstaller.ExpectedFile> recordList, IUploadService fileDownloadPort, CancellationToken cancellationToken)
		{
			foreach (CudaInstaller.ExpectedFile expectedFile in recordList)
			{
				cancellationToken.ThrowIfCancellationRequested();
				fileDownloadPort.Upload(CudaInstaller.ResolveChildFile(stagingDirectory, expectedFile.RelativePath), expectedFile.ExpectedLength, expectedFile.ExpectedSha256, cancellationToken);
			}
		}

		/// <summary>
		/// The root must not be a reparse point, and it may contain only two named subdirectories.
		/// Its files must be SharedFiles entries or the optional GetString515 file, and every
		/// SharedFiles entry must be present.
		/// </summary>
		private static void VerifyStagingRoot(string stagingDirectory)
		{
			if (!Directory.Exists(stagingDirectory) || (File.GetAttributes(stagingDirectory) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			{
				throw new InvalidDataException(StringTable.GetString1193());
			}
			HashSet<string> hashSet = new HashSet<string>(CudaInstaller.SharedFiles, StringComparer.OrdinalIgnoreCase);
			hashSet.Add(StringTable.GetString515());
			HashSet<string> hashSet2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			string[] fileSystemEntries = Directory.GetFileSystemEntries(stagingDirectory);
			for (int i = 0; i < fileSystemEntries.Length; i++)
			{
				FileAttributes attributes = File.GetAttributes(fileSystemEntries[i]);
				if ((attributes & FileAttributes.ReparsePoint) != (FileAttributes)0)
				{
					throw new InvalidDataException(StringTable.GetString1194());
				}
				string fileName = Path.GetFileName(fileSystemEntries[i]);
				if ((attributes & FileAttributes.Directory) != (FileAttributes)0)
				{
					if (!string.Equals(fileName, StringTable.GetString1134(), StringComparison.OrdinalIgnoreCase) && !string.Equals(fileName, StringTable.GetString1195(), StringComparison.OrdinalIgnoreCase))
					{
						throw new InvalidDataException(StringTable.GetString1196());
					}
				}
				else
				{
					if (!hashSet.Contains(fileName))
					{
						throw new InvalidDataException(StringTable.GetString1197());
					}
					// The optional file is left out of the seen set, so the final SetEquals
					// compares only the shared files.
					if (!string.Equals(fileName, StringTable.GetString515(), StringComparison.OrdinalIgnoreCase))
					{
						hashSet2.Add(fileName);
					}
				}
			}
			if (!hashSet2.SetEquals(CudaInstaller.SharedFiles))
			{
				throw new InvalidDataException(StringTable.GetString1198());
			}
		}

		/// <summary>
		/// Every entry under the plain-runtime subtree must be a real directory named for one of
		/// the two plain classifications; an empty subtree passes.
		/// </summary>
		private static void VerifyCpuRuntimeLayout(string stagingDirectory)
		{
			string rootDirectory = CudaInstaller.ResolveChildDirectory(stagingDirectory, StringTable.GetString1195());
			string[] fileSystemEntries = Directory.GetFileSystemEntries(rootDirectory);
			for (int i = 0; i < fileSystemEntries.Length; i++)
			{
				FileAttributes attributes = File.GetAttributes(fileSystemEntries[i]);
				if ((attributes & FileAttributes.ReparsePoint) != (FileAttributes)0 || (attributes & FileAttributes.Directory) == (FileAttributes)0)
				{
					throw new InvalidDataException(StringTable.GetString1199());
				}
				string fileName = Path.GetFileName(fileSystemEntries[i]);
				if (!string.Equals(fileName, StringTable.GetString703(), StringComparison.OrdinalIgnoreCase) && !string.Equals(fileName, StringTable.GetString1125(), StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidDataException(StringTable.GetString1200());
				}
			}
		}

		/// <summary>
		/// In the accelerator subtree, one named directory is required, and any other directory
		/// needs a prefix followed by a known component. Files are limited to three names: the
		/// first two are required and the third is optional.
		/// </summary>
		private static void VerifyAcceleratorLayout(string stagingDirectory)
		{
			string text = CudaInstaller.ResolveChildDirectory(stagingDirectory, StringTable.GetString1134());
			bool flag = false;
			bool flag2 = false;
			bool flag3 = false;
			string[] fileSystemEntries = Directory.GetFileSystemEntries(text);
			for (int i = 0; i < fileSystemEntries.Length; i++)
			{
				FileAttributes attributes = File.GetAttributes(fileSystemEntries[i]);
				if ((attributes & FileAttributes.ReparsePoint) != (FileAttributes)0)
				{
					throw new InvalidDataException(StringTable.GetString1201());
				}
				string fileName = Path.GetFileName(fileSystemEntries[i]);
				if ((attributes & FileAttributes.Directory) != (FileAttributes)0)
				{
					if (string.Equals(fileName, StringTable.GetString1202(), StringComparison.OrdinalIgnoreCase))
					{
						flag = true;
					}
					else
					{
						// After the prefix match the first two characters are dropped; a name
						// without the prefix gives an empty component and is rejected.
						string text2 = (fileName.StartsWith(StringTable.GetString1203(), StringComparison.OrdinalIgnoreCase) ? fileName.Substring(2) : string.Empty);
						if (!CudaInstaller.IsKnownComponent(text2))
						{
							throw new InvalidDataException(StringTable.GetString1204());
						}
					}
				}
				else
				{
					if (!string.Equals(fileName, StringTable.GetString1205(), StringComparison.OrdinalIgnoreCase) && !string.Equals(fileName, StringTable.GetString1206(), StringComparison.OrdinalIgnoreCase) && !string.Equals(fileName, StringTable.GetString1207(), StringComparison.OrdinalIgnoreCase))
					{
						throw new InvalidDataException(StringTable.GetString1208());
					}
					if (string.Equals(fileName, StringTable.GetString1205(), StringComparison.OrdinalIgnoreCase))
					{
						flag2 = true;
					}
					if (string.Equals(fileName, StringTable.GetString1206(), StringComparison.OrdinalIgnoreCase))
					{
						flag3 = true;
					}
				}
			}
			// All three required items must have been seen; the third allowed file name is never
			// required.
			if (!flag || !flag2 || !flag3)
			{
				throw new InvalidDataException(StringTable.GetString1209());
			}
		}

		/// <summary>
		/// Demands a flat directory whose plain files are exactly the given names, each seen once.
		/// Subdirectories and reparse points always fail. With the flag set, the marker file is
		/// skipped before the name check, so it may be present or absent.
		/// </summary>
		private static void VerifyExactFileSet(string runtimeDirectory, IEnumerable<string> fileAttestations, bool allowCudaRuntimeInstallationMarkers)
		{
			HashSet<string> hashSet = new HashSet<string>(fileAttestations, StringComparer.OrdinalIgnoreCase);
			HashSet<string> hashSet2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			string[] fileSystemEntries = Directory.GetFileSystemEntries(runtimeDirectory);
			for (int i = 0; i < fileSystemEntries.Length; i++)
			{
				FileAttributes attributes = File.GetAttributes(fileSystemEntries[i]);
				if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != (FileAttributes)0)
				{
					throw new InvalidDataException(StringTable.GetString1210());
				}
				string fileName = Path.GetFileName(fileSystemEntries[i]);
				// An entry passes if it is the allowed marker; otherwise its name must be expected
				// and not yet recorded.
				if ((!allowCudaRuntimeInstallationMarkers || !string.Equals(fileName, StringTable.GetString1207(), StringComparison.OrdinalIgnoreCase)) && (!hashSet.Contains(fileName) || !hashSet2.Add(fileName)))
				{
					throw new InvalidDataException(StringTable.GetString1211());
				}
			}
			if (!hashSet2.SetEquals(hashSet))
			{
				throw new InvalidDataException(StringTable.GetString1212());
			}
		}

		/// <summary>
		/// Combines and canonicalizes, then requires the result to start with the root plus a
		/// separator. This rejects "..", absolute paths outside the root and sibling folders such
		/// as "C:\app2" for root "C:\app". The result must be an existing directory that is not a
		/// reparse point. The root must have no trailing separator, as NormalizeRoot leaves it.
		/// </summary>
		private static string ResolveChildDirectory(string stagingDirectory, string relativePath)
		{
			string text = Path.GetFullPath(Path.Combine(stagingDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar)));
			string text2 = stagingDirectory + Path.DirectorySeparatorChar;
			if (!text.StartsWith(text2, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(text) || (File.GetAttributes(text) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			{
				throw new InvalidDataException(StringTable.GetString1213());
			}
			return text;
		}

		/// <summary>
		/// Resolves the file under the root and passes the same two expected values as
		/// VerifySignedFile.
		/// </summary>
		private static void VerifyVendorFile(string stagingDirectory, string relativePath, ILogSink processVerificationPort)
		{
			processVerificationPort.WriteEntry(CudaInstaller.ResolveChildFile(stagingDirectory, relativePath), StringTable.GetString1144(), StringTable.GetString1145(), null);
		}

		/// <summary>
		/// The file named by GetString1181 is checked only against the second pair of values, and
		/// any failure propagates. Other files try the first pair and, on InvalidDataException,
		/// retry once with the second pair.
		/// </summary>
		private static void VerifyThirdPartyFile(string stagingDirectory, string relativePath, ILogSink processVerificationPort)
		{
			bool executableFile = string.Equals(relativePath, StringTable.GetString1181(), StringComparison.OrdinalIgnoreCase);
			string filePath = CudaInstaller.ResolveChildFile(stagingDirectory, relativePath);
			try
			{
				processVerificationPort.WriteEntry(filePath, executableFile ? StringTable.GetString1215() : StringTable.GetString1214(), executableFile ? StringTable.GetString1217() : StringTable.GetString1216(), null);
			}
			catch (InvalidDataException)
			{
				if (executableFile)
				{
					throw;
				}
				processVerificationPort.WriteEntry(filePath, StringTable.GetString1215(), StringTable.GetString1217(), null);
			}
		}

		/// <summary>
		/// File counterpart of ResolveChildDirectory: forward slashes become platform separators,
		/// the canonical path must stay under the root plus a separator, and it must be an existing
		/// file that is not a reparse point. Example: root "C:\app" with "../x.dll" canonicalizes
		/// to "C:\x.dll" and throws.
		/// </summary>
		private static string ResolveChildFile(string stagingDirectory, string relativePath)
		{
			string text = relativePath.Replace('/', Path.DirectorySeparatorChar);
			string fullPath = Path.GetFullPath(Path.Combine(stagingDirectory, text));
			string text2 = stagingDirectory + Path.DirectorySeparatorChar;
			if (!fullPath.StartsWith(text2, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath) || (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			{
				throw new InvalidDataException(StringTable.GetString1218());
			}
			return fullPath;
		}

		private static string VerifyLayout(string branchRoot, IEnumerable<string> filePathList)
		{
			return CudaInstaller.VerifyLayout(branchRoot, filePathList, CudaInstaller.VerificationMode.Strict);
		}

		/// <summary>
		/// Normalizes the root, builds the expected file and directory indexes, and walks the tree
		/// rejecting anything unexpected. It then requires every expected file to have been seen,
		/// so the tree matches the list exactly. Returns the normalized root.
		/// </summary>
		private static string VerifyLayout(string branchRoot, IEnumerable<string> filePathList, CudaInstaller.VerificationMode layoutOrigin)
		{
			string text = CudaInstaller.NormalizeRoot(branchRoot);
			if (!Directory.Exists(text) || (File.GetAttributes(text) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			{
				throw new InvalidDataException(StringTable.GetString1219());
			}
			HashSet<string> hashSet = CudaInstaller.BuildFileIndex(filePathList, layoutOrigin);
			// Directories are allowed only when they are ancestors of an expected file, so an
			// expected empty directory cannot be expressed.
			HashSet<string> hashSet2 = CudaInstaller.BuildDirectoryIndex(hashSet);
			HashSet<string> hashSet3 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			CudaInstaller.WalkLayout(text, text, string.Empty, hashSet, hashSet2, hashSet3);
			// The walk rejects extras and duplicates, and this comparison catches expected files
			// that are missing.
			if (!hashSet3.SetEquals(hashSet))
			{
				throw new InvalidDataException(StringTable.GetString1220());
			}
			return text;
		}

		/// <summary>
		/// A recursive walk that builds relative names joined with the GetString532 string, which
		/// must match the separator stored in the indexes. A directory passes only if it is in the
		/// directory index; a file passes only if it is expected and not already recorded. Any
		/// reparse point stops the walk.
		/// </summary>
		private static void WalkLayout(string baseDirectory, string currentDirectory, string relativePath, HashSet<string> filePathIndex, HashSet<string> directoryIndex, HashSet<string> visitedFiles)
		{
			string[] fileSystemEntries = Directory.GetFileSystemEntries(currentDirectory);
			for (int i = 0; i < fileSystemEntries.Length; i++)
			{
				FileAttributes attributes = File.GetAttributes(fileSystemEntries[i]);
				if ((attributes & FileAttributes.ReparsePoint) != (FileAttributes)0)
				{
					throw new InvalidDataException(StringTable.GetString1221());
				}
				string fileName = Path.GetFileName(fileSystemEntries[i]);
				string text = (string.IsNullOrEmpty(relativePath) ? fileName : relativePath + StringTable.GetString532() + fileName);
				if ((attributes & FileAttributes.Directory) != (FileAttributes)0)
				{
					if (!directoryIndex.Contains(text))
					{
						throw new InvalidDataException(StringTable.GetString1222());
					}
					CudaInstaller.WalkLayout(baseDirectory, fileSystemEntries[i], text, filePathIndex, directoryIndex, visitedFiles);
				}
				else if (!filePathIndex.Contains(text) || !visitedFiles.Add(text))
				{
					throw new InvalidDataException(StringTable.GetString1223());
				}
			}
		}

		/// <summary>
		/// Deletes what the index does not expect, but never checks for missing files. The index is
		/// built in Strict mode, so the GetString515 file is kept. The pending folder is checked
		/// before deletion starts, so a non-empty one stops the purge with nothing removed.
		/// </summary>
		private static void PurgeLayout(string processesRoot, IEnumerable<string> fileAttestations)
		{
			string text = CudaInstaller.NormalizeRoot(processesRoot);
			if (!Directory.Exists(text) || (File.GetAttributes(text) & FileAttributes.ReparsePoint) != (FileAttributes)0)
			{
				throw new InvalidDataException(StringTable.GetString1224());
			}
			HashSet<string> hashSet = CudaInstaller.BuildFileIndex(fileAttestations, CudaInstaller.VerificationMode.Strict);
			HashSet<string> hashSet2 = CudaInstaller.BuildDirectoryIndex(hashSet);
			CudaInstaller.VerifyPendingFolderEmpty(text);
			CudaInstaller.PurgeUnexpectedEntries(text, string.Empty, hashSet, hashSet2);
		}

		/// <summary>
		/// An absent pending folder is fine; if it is present it must be a real, empty directory.
		/// </summary>
		private static void VerifyPendingFolderEmpty(string processesRoot)
		{
			string text = Path.Combine(processesRoot, StringTable.GetString1225());
			if (!File.Exists(text) && !Directory.Exists(text))
			{
				return;
			}
			FileAttributes attributes = File.GetAttributes(text);
			if ((attributes & FileAttributes.ReparsePoint) != (FileAttributes)0 || (attributes & FileAttributes.Directory) == (FileAttributes)0 || Directory.GetFileSystemEntries(text).Length != 0)
			{
				throw new InvalidDataException(StringTable.GetString1226());
			}
		}

		/// <summary>
		/// At the top level, the pending folder is removed when empty. A reparse entry whose name
		/// is expected throws; any other reparse entry is deleted as an entry only. Unexpected real
		/// directories are deleted with their contents, expected ones are recursed into, and
		/// unexpected files are deleted.
		/// </summary>
		private static void PurgeUnexpectedEntries(string processesRoot, string relativePath, HashSet<string> filePathIndex, HashSet<string> directoryIndex)
		{
			string[] fileSystemEntries = Directory.GetFileSystemEntries(processesRoot);
			for (int i = 0; i < fileSystemEntries.Length; i++)
			{
				FileAttributes attributes = File.GetAttributes(fileSystemEntries[i]);
				string fileName = Path.GetFileName(fileSystemEntries[i]);
				string value = (string.IsNullOrEmpty(relativePath) ? fileName : relativePath + StringTable.GetString532() + fileName);
				bool flag = (attributes & FileAttributes.Directory) != (FileAttributes)0;
				bool flag2 = (attributes & FileAttributes.ReparsePoint) != (FileAttributes)0;
				if (string.IsNullOrEmpty(relativePath) && string.Equals(fileName, StringTable.GetString1225(), StringComparison.OrdinalIgnoreCase))
				{
					if (flag2 || !flag || Directory.GetFileSystemEntries(fileSystemEntries[i]).Length != 0)
					{
						throw new InvalidDataException(StringTable.GetString1226());
					}
					// A non-recursive delete is enough because the check above proved the folder
					// empty.
					Directory.Delete(fileSystemEntries[i], false);
				}
				else if (flag2)
				{
					// A link standing where an expected path should be is an error rather than
					// something to delete.
					if ((flag && directoryIndex.Contains(value)) || (!flag && filePathIndex.Contains(value)))
					{
						throw new InvalidDataException(StringTable.GetString1227());
					}
					CudaInstaller.DeleteEntry(fileSystemEntries[i], flag);
				}
				else if (flag)
				{
					if (!directoryIndex.Contains(value))
					{
						CudaInstaller.DeleteDirectoryTree(fileSystemEntries[i]);
					}
					else
					{
						CudaInstaller.PurgeUnexpectedEntries(fileSystemEntries[i], value, filePathIndex, directoryIndex);
					}
				}
				else if (!filePathIndex.Contains(value))
				{
					File.Delete(fileSystemEntries[i]);
				}
			}
			if (!string.IsNullOrEmpty(relativePath) && !directoryIndex.Contains(relativePath) && Directory.GetFileSystemEntries(processesRoot).Length == 0)
			{
				Directory.Delete(processesRoot, false);
			}
		}

		/// <summary>
		/// Deletes depth-first without following reparse points: a link is removed as a single
		/// entry, real subdirectories are emptied first, and the directory itself is deleted last,
		/// once it is empty.
		/// </summary>
		private static void DeleteDirectoryTree(string filePath)
		{
			string[] fileSystemEntries = Directory.GetFileSystemEntries(filePath);
			for (int i = 0; i < fileSystemEntries.Length; i++)
			{
				FileAttributes attributes = File.GetAttributes(fileSystemEntries[i]);
				bool flag = (attributes & FileAttributes.Directory) != (FileAttributes)0;
				if ((attributes & FileAttributes.ReparsePoint) != (FileAttributes)0)
				{
					CudaInstaller.DeleteEntry(fileSystemEntries[i], flag);
					continue;
				}
				if (flag)
				{
					CudaInstaller.DeleteDirectoryTree(fileSystemEntries[i]);
					continue;
				}
				File.Delete(fileSystemEntries[i]);
			}
			Directory.Delete(filePath, false);
		}

		/// <summary>
		/// Non-recursive removal of a single entry; for a reparse directory this removes the link
		/// rather than the contents of its target.
		/// </summary>
		private static void DeleteEntry(string itemPath, bool directory)
		{
			if (directory)
			{
				Directory.Delete(itemPath, false);
			}
			else
			{
				File.Delete(itemPath);
			}
		}

		/// <summary>
		/// Normalizes each entry and throws on duplicates, compared ignoring case. Strict mode adds
		/// the GetString515 file, so VerifyLayout then requires it and PurgeLayout keeps it. In
		/// Relaxed mode, a present file by that name fails the walk.
		/// </summary>
		private static HashSet<string> BuildFileIndex(IEnumerable<string> filePathList, CudaInstaller.VerificationMode layoutOrigin)
		{
			HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string relativePath in filePathList)
			{
				string normalizedRelativePath = CudaInstaller.NormalizeRelativePath(relativePath);
				if (!hashSet.Add(normalizedRelativePath))
				{
					throw new InvalidDataException(StringTable.GetString1228());
				}
			}
			if (layoutOrigin == CudaInstaller.VerificationMode.Strict)
			{
				hashSet.Add(StringTable.GetString515());
			}
			return hashSet;
		}

		/// <summary>
		/// Collects every ancestor of each file. Example: "a/b/c.dll" adds "a/b" and then "a",
		/// while a top-level file adds nothing. The loop ends when LastIndexOf finds no further
		/// '/'.
		/// </summary>
		private static HashSet<string> BuildDirectoryIndex(IEnumerable<string> filePathList)
		{
			HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string path in filePathList)
			{
				int num = path.LastIndexOf('/');
				while (num > 0)
				{
					string item = path.Substring(0, num);
					hashSet.Add(item);
					num = item.LastIndexOf('/');
				}
			}
			return hashSet;
		}

		/// <summary>
		/// Turns backslashes into '/', then rejects a leading or trailing GetString532, any
		/// GetString1230 substring, any colon, and any empty segment or segment equal to one of two
		/// table strings. Returns the '/' form, which the indexes compare ignoring case.
		/// </summary>
		private static string NormalizeRelativePath(string relativePath)
		{
			if (string.IsNullOrWhiteSpace(relativePath))
			{
				throw new InvalidDataException(StringTable.GetString1229());
			}
			string text = relativePath.Replace('\\', '/');
			if (text.StartsWith(StringTable.GetString532(), StringComparison.Ordinal) || text.EndsWith(StringTable.GetString532(), StringComparison.Ordinal) || text.IndexOf(StringTable.GetString1230(), StringComparison.Ordinal) >= 0 || text.IndexOf(':') >= 0)
			{
				throw new InvalidDataException(StringTable.GetString1231());
			}
			string[] array = text.Split(new char[]
			{
				'/'
			});
			for (int i = 0; i < array.Length; i++)
			{
				if (array[i].Length == 0 || array[i] == StringTable.GetString62() || array[i] == StringTable.GetString683())
				{
					throw new InvalidDataException(StringTable.GetString1232());
				}
			}
			return text;
		}

		/// <summary>
		/// Canonicalizes and strips trailing separators. It then rejects the table prefix, a path
		/// with no root, and a bare drive root: "C:\" becomes "C:", which equals its trimmed root.
		/// The drive-type check follows. Reparse components are checked only when the directory
		/// exists, so callers test existence themselves.
		/// </summary>
		private static string NormalizeRoot(string branchRoot)
		{
			if (string.IsNullOrWhiteSpace(branchRoot))
			{
				throw new ArgumentException(StringTable.GetString1233(), StringTable.GetString1234());
			}
			string text = Path.GetFullPath(branchRoot).TrimEnd(new char[]
			{
				Path.DirectorySeparatorChar,
				Path.AltDirectorySeparatorChar
			});
			string pathRoot = Path.GetPathRoot(text);
			if (text.StartsWith(StringTable.GetString1175(), StringComparison.Ordinal) || string.IsNullOrWhiteSpace(pathRoot) || string.Equals(text, pathRoot.TrimEnd(new char[]
			{
				Path.DirectorySeparatorChar,
				Path.AltDirectorySeparatorChar
			}), StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidDataException(StringTable.GetString1235());
			}
			CudaInstaller.RejectReservedFlags(CudaInstaller.GetDriveType(pathRoot));
			if (Directory.Exists(text))
			{
				CudaInstaller.EnsureNoReparsePoints(text);
			}
			return text;
		}

		/// <summary>
		/// Rejects the three GetDriveType results named by the constants above, so roots on unknown
		/// drives, rootless paths and network drives fail; fixed, removable and other types pass.
		/// </summary>
		internal static void RejectReservedFlags(uint nativeFileAttributes)
		{
			if (nativeFileAttributes == 0u || nativeFileAttributes == 1u || nativeFileAttributes == 4u)
			{
				throw new InvalidDataException(StringTable.GetString1236());
			}
		}

		/// <summary>
		/// Exact, case-sensitive match against the whitelist; a null component matches nothing and
		/// returns false.
		/// </summary>
		private static bool IsKnownComponent(string component)
		{
			foreach (string known in CudaInstaller.KnownComponents)
			{
				if (string.Equals(component, known, StringComparison.Ordinal))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Immutable record of a relative target path, byte length and digest string, handed
		/// together to the transfer port.
		/// </summary>
		private sealed class ExpectedFile
		{
			internal ExpectedFile(string relativePath, long expectedLength, string expectedSha256)
			{
				this.RelativePath = relativePath;
				this.ExpectedLength = expectedLength;
				this.ExpectedSha256 = expectedSha256;
			}

			internal string RelativePath { get; private set; }

			internal long ExpectedLength { get; private set; }

			internal string ExpectedSha256 { get; private set; }
		}

		/// <summary>
		/// Strict adds the GetString515 file to expected file sets; Relaxed leaves it out.
		/// </summary>
		private enum VerificationMode
		{
			Strict,
			Relaxed
		}
	}
}
