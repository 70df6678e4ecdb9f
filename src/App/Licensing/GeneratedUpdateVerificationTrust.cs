/*
 * Tracks a non-negative generation counter that is kept both in a marker file and in a DWORD/QWORD
 * value under HKEY_CURRENT_USER. Reading takes the larger of the two. Writing stores previous+1 in
 * both places, replacing the file through a temporary file. Clearing deletes both copies and then
 * checks that they are gone. Each operation gathers failures into a list instead of throwing, and
 * returns them as a result object whose Detail joins them with "; ".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Strings;
namespace App.Licensing
{
    /// <summary>
    /// Result of ClearGeneration: Success is true only when no problem was recorded, and Detail is
    /// an empty string in that case.
    /// </summary>
    internal sealed class DeleteResult
    {
        private bool success;
        private string detail;
        public bool Success
        {
            get { return success; }
            set { success = value; }
        }
        public string Detail
        {
            get { return detail; }
            set { detail = value; }
        }
    }

    /// <summary>
    /// Result of reading or writing a generation. Generation is filled in even when Success is
    /// false, so callers must check Success before trusting it.
    /// </summary>
    internal sealed class GenerationResult
    {
        private bool success;
        private long generation;
        private string detail;
        public bool Success
        {
            get { return success; }
            set { success = value; }
        }
        public long Generation
        {
            get { return generation; }
            set { generation = value; }
        }
        public string Detail
        {
            get { return detail; }
            set { detail = value; }
        }
    }

    internal static class GenerationStore
    {
        /// <summary>
        /// Reads both stores on their own, so a failure in one does not stop the other, and reports
        /// the larger value. A missing file, key or value counts as generation 0 and is not a
        /// problem. Example: file holds 7 and registry holds 9, so Generation is 9 and Success is
        /// true.
        /// </summary>
        public static GenerationResult ReadGeneration(string fileMarkerPath, string registrySubKeyPath, string registryValueName)
        {
            List<string> problems = new List<string>();
            long fileGeneration = 0L;
            try
            {
                if (File.Exists(fileMarkerPath))
                {
                    // The Trim is needed because NumberStyles.None rejects leading or trailing
                    // whitespace, and WriteGeneration ends the file with a newline. None also
                    // rejects signs and group separators, so "-1" or "1,000" lands in the
                    // malformed branch.
                    string content = File.ReadAllText(fileMarkerPath, System.Text.Encoding.ASCII).Trim();
                    long number;
                    if (!long.TryParse(content, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 0)
                    {
                        problems.Add("File-based marker contains a malformed monotonic generation");
                    }
                    else
                    {
                        fileGeneration = Math.Max(fileGeneration, number);
                    }
                }
            }
            catch (Exception ex)
            {
                problems.Add("File-based marker read failed: " + ex.Message);
            }

            long registryGeneration = 0L;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registrySubKeyPath, false))
                {
                    // A key or value that does not exist gives 0 with no problem, the same as a
                    // missing file.
                    if (key != null && key.GetValue(registryValueName) != null)
                    {
                        RegistryValueKind kind = key.GetValueKind(registryValueName);
                        // Only integer value kinds are accepted. A string value holding digits is
                        // still reported as a problem and is not parsed.
                        if (kind != RegistryValueKind.QWord && kind != RegistryValueKind.DWord)
                        {
                            problems.Add("Registry-based fallback exists but is not an integer generation value");
                        }
                        else
                        {
                            long number = Convert.ToInt64(key.GetValue(registryValueName), CultureInfo.InvariantCulture);
                            if (number < 0)
                            {
                                problems.Add("Registry-based fallback contains a malformed negative generation");
                            }
                            else
                            {
                                registryGeneration = Math.Max(registryGeneration, number);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                problems.Add("Registry-based fallback read failed: " + ex.Message);
            }

            // Generation is the maximum even when problems were recorded, so a malformed file next
            // to a valid registry value still reports the registry number, with Success false.
            return new GenerationResult
            {
                Success = problems.Count == 0,
                Generation = Math.Max(fileGeneration, registryGeneration),
                Detail = string.Join("; ", problems.ToArray())
            };
        }

        /// <summary>
        /// Writes previousGeneration + 1 to the file and then to the registry. Example: previous 41
        /// writes "42\n" to the file and QWORD 42 to the registry, and returns Generation 42.
        /// </summary>
        public static GenerationResult WriteGeneration(
            string fileMarkerPath,
            string registrySubKeyPath,
            string registryValueName,
            long previousGeneration)
        {
            // Negative input and long.MaxValue are refused before anything is written, because +1
            // on long.MaxValue would overflow. The result carries the unchanged input.
            if (previousGeneration < 0 || previousGeneration == long.MaxValue)
            {
                return new GenerationResult
                {
                    Success = false,
                    Generation = previousGeneration,
                    Detail = "No representable higher generation is available"
                };
            }

            long nextGeneration = previousGeneration + 1L;
            List<string> problems = new List<string>();
            bool fileWriteSucceeded = false;
            bool registryWriteSucceeded = false;
            // The suffix is appended to the full marker path, so the temporary file sits in the
            // same directory and the later Replace or Move stays on the same volume.
            string temporaryPath = fileMarkerPath + StringTable.GetString8();

            try
            {
                string directory = Path.GetDirectoryName(fileMarkerPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // WriteThrough together with Flush(true) pushes the bytes to the disk before the
                // rename. A crash can then leave only the complete old file or the complete new
                // one. UTF-8 without a BOM writes the digits as plain ASCII bytes, which
                // ReadGeneration reads back with its ASCII decoding.
                using (FileStream stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                using (StreamWriter writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                {
                    writer.Write(nextGeneration.ToString(CultureInfo.InvariantCulture));
                    writer.Write('\n');
                    writer.Flush();
                    stream.Flush(true);
                }
                // File.Replace needs the destination to exist and File.Move needs it to be absent,
                // so the branch picks whichever call fits.
                if (File.Exists(fileMarkerPath))
                {
                    File.Replace(temporaryPath, fileMarkerPath, null);
                }
                else
                {
                    File.Move(temporaryPath, fileMarkerPath);
                }
                fileWriteSucceeded = true;
            }
            catch (Exception ex)
            {
                problems.Add("File marker write failed: " + ex.Message);
            }
            finally
            {
                // After a successful Replace or Move the temporary file no longer exists. This
                // cleanup therefore only removes a leftover from a failed write, and its failure
                // is recorded as a problem without undoing the write.
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch (Exception ex)
                {
                    problems.Add("Rejected file-marker candidate cleanup failed: " + ex.Message);
                }
            }

            // The registry copy is written even when the file write failed, so at least one store
            // can still hold the new value.
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registrySubKeyPath))
                {
                    if (key == null)
                    {
                        problems.Add("Registry marker fallback could not be opened for write");
                    }
                    else
                    {
                        key.SetValue(registryValueName, nextGeneration, RegistryValueKind.QWord);
                        key.Flush();
                        registryWriteSucceeded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                problems.Add("Registry marker fallback write failed: " + ex.Message);
            }

            // Success needs only one of the two stores to be written. Problems from the other
            // store still appear in Detail.
            return new GenerationResult
            {
                Success = fileWriteSucceeded || registryWriteSucceeded,
                Generation = nextGeneration,
                Detail = string.Join("; ", problems.ToArray())
            };
        }

        /// <summary>
        /// A marker counts as current only if it was read without problems, the live value is
        /// non-negative and the two are equal. Example: live 42 against a successful marker of 42
        /// gives true, while the same numbers from a read that reported problems give false.
        /// </summary>
        public static bool IsCurrent(long liveGeneration, GenerationResult marker)
        {
            return marker != null && marker.Success && liveGeneration >= 0 && liveGeneration == marker.Generation;
        }

        /// <summary>
        /// Deletes both copies, then reads both places again. Success means both deletions and both
        /// rechecks raised nothing and neither marker is still found. A file or value that was
        /// already absent counts as cleared.
        /// </summary>
        public static DeleteResult ClearGeneration(
            string fileMarkerPath,
            string registrySubKeyPath,
            string registryValueName)
        {
            List<string> problems = new List<string>();
            try
            {
                if (File.Exists(fileMarkerPath))
                {
                    File.Delete(fileMarkerPath);
                }
            }
            catch (Exception ex)
            {
                problems.Add("File marker delete failed: " + ex.Message);
            }

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registrySubKeyPath, true))
                {
                    if (key != null)
                    {
                        // Passing false makes a missing value a no-op instead of an exception.
                        key.DeleteValue(registryValueName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                problems.Add("Registry marker delete failed: " + ex.Message);
            }

            // The rechecks catch a delete that reported no error but left the marker in place, for
            // example because the file was recreated in between.
            try
            {
                if (File.Exists(fileMarkerPath))
                {
                    problems.Add("File marker is still present");
                }
            }
            catch (Exception ex)
            {
                problems.Add("File marker recheck failed: " + ex.Message);
            }

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registrySubKeyPath, false))
                {
                    if (key != null && key.GetValue(registryValueName) != null)
                    {
                        problems.Add("Registry marker is still present");
                    }
                }
            }
            catch (Exception ex)
            {
                problems.Add("Registry marker recheck failed: " + ex.Message);
            }

            return new DeleteResult
            {
                Success = problems.Count == 0,
                Detail = string.Join("; ", problems.ToArray())
            };
        }
    }
}
