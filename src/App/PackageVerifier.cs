/*
 * Checks that an unpacked package directory holds exactly the expected content, throwing
 * InvalidDataException at the first problem. Verify first rejects reparse points anywhere on the
 * path, UNC or non-fixed drives, and unexpected top-level files or folders. It then hash-checks
 * the manifest and each file it lists, requires the payload tree to contain nothing unlisted, and
 * finally hands two runtime files to CudaInstaller.VerifyRuntimeFile.
 */
using System;

namespace App {
	internal static class PackageVerifier {
		internal static void Verify(string directory) {
			string fullPath = System.IO.Path.GetFullPath(directory);
			// The trailing separator makes later prefix checks stop at a folder boundary: with
			// root C:\pkg\, a resolved path under C:\pkg2\ does not match.
			string root=fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar)+System.IO.Path.DirectorySeparatorChar;
			// Walks from the package folder up through every parent to the drive root.
			for(var dir=new System.IO.DirectoryInfo(root);dir!=null;dir=dir.Parent)if((dir.Attributes&System.IO.FileAttributes.ReparsePoint)!=0)throw new System.IO.InvalidDataException(Strings.StringTable.GetString513());
			if(new System.Uri(root).IsUnc||new System.IO.DriveInfo(System.IO.Path.GetPathRoot(root)).DriveType!=System.IO.DriveType.Fixed)throw new System.IO.InvalidDataException(Strings.StringTable.GetString514());
			foreach(string file in System.IO.Directory.GetFiles(root)){string fileName=System.IO.Path.GetFileName(file);if(fileName!=Strings.StringTable.GetString508()&&fileName!=Strings.StringTable.GetString144()&&fileName!=Strings.StringTable.GetString515()&&fileName!=Strings.StringTable.GetString516()&&fileName!=Strings.StringTable.GetString517()&&!fileName.EndsWith(Strings.StringTable.GetString42(),StringComparison.OrdinalIgnoreCase))throw new System.IO.InvalidDataException(Strings.StringTable.GetString518()+fileName);}
			foreach(string subDirectory in System.IO.Directory.GetDirectories(root))if(!string.Equals(System.IO.Path.GetFileName(subDirectory),Strings.StringTable.GetString519(),StringComparison.Ordinal))throw new System.IO.InvalidDataException(Strings.StringTable.GetString520());
			{string manifestPath=System.IO.Path.Combine(root,Strings.StringTable.GetString144());
				// The manifest is compared against a fixed size and digest before its JSON is
				// parsed.
				if(!global::Dictation.FileHashVerifier.VerifyFile(manifestPath,Manifest.ManifestSize,Strings.StringTable.GetString521(),System.Threading.CancellationToken.None))throw new System.IO.InvalidDataException(Strings.StringTable.GetString522());
				// For each entry, GetFullPath resolves '..' segments, so an entry such as ../x
				// lands outside root and fails the prefix test; HashSet.Add rejects a repeated
				// path, compared case-insensitively; the relative path must start with a fixed
				// prefix, and the file must not be a reparse point and must match its listed size
				// and hash. The verified set is then reused to spot unlisted payload files.
				var entries=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>[]>(System.IO.File.ReadAllText(manifestPath));var verified=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);foreach(var entry in entries){string relativePath=System.Convert.ToString(entry[Strings.StringTable.GetString523()]);string entryPath=System.IO.Path.GetFullPath(System.IO.Path.Combine(root,relativePath.Replace('/',System.IO.Path.DirectorySeparatorChar)));if(!entryPath.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!verified.Add(entryPath)||!relativePath.StartsWith(Strings.StringTable.GetString524(),StringComparison.Ordinal)||(System.IO.File.GetAttributes(entryPath)&System.IO.FileAttributes.ReparsePoint)!=0||!global::Dictation.FileHashVerifier.VerifyFile(entryPath,System.Convert.ToInt64(entry[Strings.StringTable.GetString16()]),System.Convert.ToString(entry[Strings.StringTable.GetString15()]),System.Threading.CancellationToken.None))throw new System.IO.InvalidDataException(Strings.StringTable.GetString525()+relativePath);}string payloadDirectory=System.IO.Path.Combine(root,Strings.StringTable.GetString519());EnsureOnlyListedFiles(payloadDirectory,verified);Licensing.CudaInstaller.VerifyRuntimeFile(System.IO.Path.Combine(payloadDirectory,Strings.StringTable.GetString526()));Licensing.CudaInstaller.VerifyRuntimeFile(System.IO.Path.Combine(root,Strings.StringTable.GetString508()));
			}
		}
		/// <summary>
		/// Recurses through the payload tree, failing on a reparse-point directory before listing
		/// it and on any file whose full path is not in the verified set.
		/// </summary>
		static void EnsureOnlyListedFiles(string directory,System.Collections.Generic.HashSet<string> listedFiles){if((System.IO.File.GetAttributes(directory)&System.IO.FileAttributes.ReparsePoint)!=0)throw new System.IO.InvalidDataException(Strings.StringTable.GetString527());foreach(string file in System.IO.Directory.GetFiles(directory))if(!listedFiles.Contains(System.IO.Path.GetFullPath(file)))throw new System.IO.InvalidDataException(Strings.StringTable.GetString528()+System.IO.Path.GetFileName(file));foreach(string subDirectory in System.IO.Directory.GetDirectories(directory))EnsureOnlyListedFiles(subDirectory,listedFiles);}
	}
}
