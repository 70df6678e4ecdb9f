using System;

namespace Dictation
{
    /// <summary>
    /// Process names that decide how text reaches a window: plain edit-control programs are
    /// edited in place, consoles only ever get text appended.
    /// </summary>
    internal static class FileNameMatcher
    {
        private static readonly string[] EditControlPrograms = new string[] { "notepad", "wordpad" };
        private static readonly string[] ConsolePrograms = new string[] { "cmd", "conhost", "powershell", "pwsh", "WindowsTerminal", "OpenConsole", "wsl", "mintty" };

        /// <summary>Programs whose text box is edited directly through its window messages.</summary>
        public static bool IsEditControlProgram(string processName)
        {
            return Contains(EditControlPrograms, processName);
        }

        /// <summary>Console programs, which cannot take a correction of text already sent.</summary>
        public static bool IsConsoleProgram(string processName)
        {
            return Contains(ConsolePrograms, processName);
        }

        private static bool Contains(string[] names, string processName)
        {
            string name = (processName ?? string.Empty).Trim();
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            return Array.Exists(names, candidate => string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
