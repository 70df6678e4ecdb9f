/*
 * Picks the user text for a session's close code: three codes share the busy text, 1006 gets the
 * lost-connection text, and any other code goes into a generic text.
 */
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
            case 4013: return Localizer.Translate("connection.busy", "The server is busy with another dictation. Try again shortly.");
            case 1006: return Localizer.Translate("connection.lost", "The connection to the server was lost.");
            // Any other code fills the {0} placeholder of the translated format.
            default: return string.Format(CultureInfo.InvariantCulture, Localizer.Translate("connection.closed", "The server closed the connection (code {0})."), closeCode);
        }
    }
}
}
