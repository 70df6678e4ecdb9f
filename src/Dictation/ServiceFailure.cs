using System;
using System.Net;
using System.Net.WebSockets;
using Strings;
using Whisper;

namespace Dictation {
/// <summary>
/// Connection status of the recognition service. Ready is connected; Busy is a busy or failing
/// service that may be retried; Offline is no network; Unreachable is any other connection failure;
/// Level4 is a rejected licence token, which is not retried until the token changes.
/// </summary>
internal sealed class ServiceFailure {
    private readonly bool retrying;
    public ServiceFailure(ComLevel kind, bool retrying) { Kind = kind; this.retrying = retrying; }
    public ComLevel Kind { get; }
    public bool Ready { get { return Kind == ComLevel.Ready; } }
    public string Message { get { return Describe(Kind, retrying); } }
    private static string Describe(ComLevel kind, bool retrying) {
        switch (kind) {
            case ComLevel.Ready: return null;
            case ComLevel.Busy: return retrying ? Localizer.Translate("service.retrying", "The speech service is busy. Trying again...") : Localizer.Translate("service.busy", "The speech service is busy. Try again later.");
            case ComLevel.Offline: return Localizer.Translate("service.offline", "There is no network connection.");
            case ComLevel.Level4: return Localizer.Translate("service.rejected", "The speech service did not accept the licence.");
            default: return Localizer.Translate("service.unreachable", "The speech service could not be reached.");
        }
    }
    public static ComLevel Classify(Exception failure, bool networkAvailable) {
        int status = GetStatusCode(failure);
        if (status == 401 || status == 403) return ComLevel.Level4;
        if (status == 429 || status >= 500 || Find<ServiceUnavailableException>(failure) != null) return ComLevel.Busy;
        return networkAvailable ? ComLevel.Unreachable : ComLevel.Offline;
    }
    // The HTTP status of a refused WebSocket upgrade, or 0 when the failure carries none.
    public static int GetStatusCode(Exception failure) {
        WebException web = Find<WebException>(failure);
        HttpWebResponse response = web == null ? null : web.Response as HttpWebResponse;
        return response == null ? 0 : (int)response.StatusCode;
    }
    public static bool IsKnownMessage(string message) {
        if (string.IsNullOrEmpty(message)) return false;
        foreach (ComLevel kind in Enum.GetValues(typeof(ComLevel)))
            if (message == Describe(kind, false) || message == Describe(kind, true)) return true;
        return false;
    }
    private static T Find<T>(Exception failure) where T : Exception {
        for (Exception current = failure; current != null; current = current.InnerException) {
            AggregateException aggregate = current as AggregateException;
            if (aggregate != null && aggregate.InnerExceptions.Count == 1) current = aggregate.InnerExceptions[0];
            if (current is T) return (T)current;
        }
        return null;
    }
}
}
