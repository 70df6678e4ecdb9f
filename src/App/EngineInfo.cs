/*
 * Holds the settings describing a local recognition runtime: an identifier, an environment
 * variable name, a subdirectory and an executable name, each freely settable.
 */
namespace App
{
    // Describes a local dictation runtime.
    internal sealed class EngineInfo
    {
        private string id;

        private string runtimeEnvironmentVariable;

        private string runtimeSubdirectory;

        private string executableName;

        public string Id { get { return id; } set { id = value; } }

        public string RuntimeEnvironmentVariable { get { return runtimeEnvironmentVariable; } set { runtimeEnvironmentVariable = value; } }

        public string RuntimeSubdirectory { get { return runtimeSubdirectory; } set { runtimeSubdirectory = value; } }

        public string ExecutableName { get { return executableName; } set { executableName = value; } }

        public string DisplayName()
        {
            // The name comes from fixed localisation keys, not from Id, so every instance returns
            // the same text.
            return global::Whisper.Localizer.Translate(Strings.StringTable.GX(), Strings.StringTable.Gx());
        }
    }
}
