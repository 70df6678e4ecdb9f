using System;
using System.Globalization;
using System.IO;
using App.Controls;

namespace Dictation2
{
    // Stores the remote dictation mode as its number in a small text file.
    internal static class StateFile
    {
        public static TranscriptFormat ReadState(string path)
        {
            try
            {
                // A missing, unreadable or unknown value counts as the first mode.
                int value;
                if (int.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && Enum.IsDefined(typeof(TranscriptFormat), value))
                {
                    return (TranscriptFormat)value;
                }
            }
            catch
            {
            }

            return TranscriptFormat.Format0;
        }

        public static void WriteState(string path, TranscriptFormat mode)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(path, ((int)mode).ToString(CultureInfo.InvariantCulture));
        }
    }
}
