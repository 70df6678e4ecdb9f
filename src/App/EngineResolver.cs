/*
 * Maps a transcription mode, provider and engine key to a backend kind, and builds a status text
 * for a backend. Cloud and remote-server modes check licence and key through IsAvailable; every
 * other mode is treated as local.
 */
namespace App
{
    // Decides which recognition backend a dictation request uses.
    internal static class EngineResolver
    {
        public static BackendKind Resolve(DraraNex.TranscriptionMode mode, string provider, bool licensed, string key, bool ready)
        {
            // Delegates with an empty OptionSet.
            return ResolveWithOptions(mode, provider, licensed, key, new OptionSet());
        }

        public static BackendKind ResolveWithOptions(DraraNex.TranscriptionMode mode, string provider, bool licensed, string key, OptionSet authorisations)
        {
            if (mode == DraraNex.TranscriptionMode.Cloud || mode == DraraNex.TranscriptionMode.RemoteServer)
            {
                // Remote modes need both a licence and a usable engine key with a supported
                // provider, else they fall back to BackendKind.None.
                if (!licensed || !IsAvailable(provider, key)) return BackendKind.None;
                return BackendKind.Remote;
            }
            // For local modes only the provider is checked; key and licence play no part.
            if (!global::App.Licensing.LanguageCatalog.IsSupported(provider)) return BackendKind.None;
            return BackendKind.Local;
        }

        public static bool IsAvailable(string creditProvider, string key)
        {
            // The two arguments swap order when passed on to IsEngineUsable.
            return IsEngineUsable(key, creditProvider);
        }

        public static bool IsEngineUsable(string key, string creditProvider)
        {
            // The key must name the engine catalog's single identifier, ignoring case, and the
            // provider must be supported by the language catalog.
            return EngineCatalog.FindById(key) != null && global::App.Licensing.LanguageCatalog.IsSupported(creditProvider);
        }

        public static string GetStatusMessage(BackendKind backend, global::App.Controls.ServerSettings provider)
        {
            if (backend == BackendKind.Remote)
            {
                // A missing provider gives a fixed text, a provider without licence authentication
                // its own label, and one with licence authentication another fixed text.
                if (provider == null || !provider.UsesLicenseAuthentication) return provider == null ? Strings.StringTable.Gh() : provider.DisplayLabel;
                return Strings.StringTable.Gz();
            }
            // Non-remote backends fall through with the engine identifier as provider.
            return GetStatusMessageFor(backend, Strings.StringTable.GY());
        }

        public static string GetStatusMessageFor(BackendKind backend, string provider)
        {
            // Every backend other than None gets the engine name; the provider argument is unused.
            if (backend != BackendKind.None) return global::Whisper.Localizer.Translate(Strings.StringTable.GX(), Strings.StringTable.Gx());
            return global::Whisper.Localizer.Translate(Strings.StringTable.gA(), Strings.StringTable.ga());
        }
    }
}
