using System;
using System.Globalization;
using System.IO;
using App.Controls;

namespace App
{
    // Reads the saved speech sensitivity, a number in a small text file.
    internal static class SensitivityFile
    {
        public static TranscriptSource Load(string path)
        {
            try
            {
                // A missing, unreadable or unknown value falls back to the default sensitivity.
                int value;
                if (int.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                    && Enum.IsDefined(typeof(TranscriptSource), value)) return (TranscriptSource)value;
            }
            catch { }
            return TranscriptSource.Source0;
        }
    }
}
