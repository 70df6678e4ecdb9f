using System.Globalization;
using Strings;
using Whisper;

namespace Dictation {
/// <summary>User text for the close code a recognition service ends a WebSocket session with.</summary>
internal static class ErrorMessages {
    public static string GetErrorMessage(int closeCode) {
        switch (closeCode) {
            case 1011:
            case 1013:
            case 4013: return Localizer.Translate(StringTable.ConnectionBusyKey(), StringTable.ConnectionBusyText());
            case 1006: return Localizer.Translate(StringTable.ConnectionLostKey(), StringTable.ConnectionLostText());
            default: return string.Format(CultureInfo.InvariantCulture, Localizer.Translate(StringTable.ConnectionClosedKey(), StringTable.ConnectionClosedFormat()), closeCode);
        }
    }
}
}
