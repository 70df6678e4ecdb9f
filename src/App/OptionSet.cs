using System;
using System.Collections.Generic;

namespace App
{
    // Holds per-engine authorisation flags.
    internal sealed class OptionSet
    {
        /// <summary>
        /// Identifiers are matched case-insensitively.
        /// </summary>
        private readonly Dictionary<string, bool> options = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public OptionSet SetOption(string identifier, bool authorized)
        {
            options[identifier] = authorized;
            return this;
        }

        /// <summary>
        /// Stored values are read only when pending is Pending; otherwise, or when absent, the result
        /// is whether pending equals Granted.
        /// </summary>
        public bool GetOption(string identifier, OptionAuthorization pending)
        {
            bool authorized;
            if (pending == OptionAuthorization.Pending && options.TryGetValue(identifier, out authorized)) return authorized;
            return pending == OptionAuthorization.Granted;
        }
    }
}
