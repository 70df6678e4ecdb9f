using System;
using System.Collections.Generic;

namespace App
{
    // Lists the local recognition engines; whisper is the only one.
    internal static class EngineCatalog
    {
        public const string WhisperId = "whisper";

        private static readonly EngineInfo whisperEngine = new EngineInfo
        {
            Id = Strings.StringTable.GY(),
            RuntimeEnvironmentVariable = Strings.StringTable.Gy(),
            RuntimeSubdirectory = Strings.StringTable.GZ(),
            ExecutableName = Strings.StringTable.eU()
        };

        public static EngineInfo UniversalFallback { get { return whisperEngine; } }

        /// <summary>
        /// A new read-only wrapper on each call; the list always has exactly this one engine.
        /// </summary>
        public static IList<EngineInfo> All { get { return Array.AsReadOnly(new EngineInfo[] { whisperEngine }); } }

        // Resolves the only supported local engine identifier.
        public static EngineInfo FindById(string requestedId)
        {
            // Case-insensitive; anything else, including null, returns null.
            if (!string.Equals(requestedId, Strings.StringTable.GY(), StringComparison.OrdinalIgnoreCase)) return null;
            return whisperEngine;
        }

        public static EngineInfo FindByIdIgnoreCase(string requestedId)
        {
            return FindById(requestedId);
        }

        /// <summary>
        /// pending is always set to OptionAuthorization.Pending; only local mode yields an engine.
        /// </summary>
        public static EngineInfo ForMode(DraraNex.TranscriptionMode mode, out OptionAuthorization pending)
        {
            pending = OptionAuthorization.Pending;
            if (mode != DraraNex.TranscriptionMode.Local) return null;
            return whisperEngine;
        }

        /// <summary>
        /// Only BackendKind.Local maps to the engine; pending is always OptionAuthorization.Pending.
        /// </summary>
        public static EngineInfo ForAvailability(BackendKind backend, out OptionAuthorization pending)
        {
            pending = OptionAuthorization.Pending;
            if (backend != BackendKind.Local) return null;
            return whisperEngine;
        }
    }
}
