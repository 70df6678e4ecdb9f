/*
 * Persists a boolean completion flag as text and reads it back as true only when the file holds a
 * fixed flag text.
 */
using System;
using System.IO;

namespace App
{
    // Stores a completion flag in a small text file.
    internal static class FlagFile
    {
        public static bool FileContainsFlag(string path)
        {
            try
            {
                // Whitespace is trimmed and case ignored; a missing or unreadable file yields
                // false instead of an exception.
                return string.Equals(File.ReadAllText(path).Trim(), Strings.StringTable.GW(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static void WriteFlag(string path, bool completed)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string temporaryPath = path + Strings.StringTable.GetString8();
            // The value goes to a sibling temporary file first, then replaces or is moved onto the
            // target, so the target is swapped whole; bool.ToString writes True or False.
            File.WriteAllText(temporaryPath, completed.ToString());
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
        }
    }
}
