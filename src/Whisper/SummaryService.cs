using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App;
using Strings;

namespace Whisper
{
    /// <summary>
    /// Client of the summary server, which sits beside the licence server and answers only a valid
    /// licence token: the note's transcript goes in, its summary, key points, decisions and
    /// actions come back.
    /// </summary>
    static class SummaryService
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        /// <summary>
        /// A refusal that carries an error text throws InvalidOperationException with that text,
        /// to be shown as is; other failures throw their own exceptions.
        /// </summary>
        public static async Task<NoteSummary> GenerateAsync(string transcript, string licenceToken, CancellationToken cancellationToken)
        {
            // The server is the licence server, reached through the same developer-mode override.
            string baseUrl = DeveloperMode.GetEnvOrDefault(StringTable.GetString4571(), StringTable.GetString4471());
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 67108864 };
            string json = serializer.Serialize(new Dictionary<string, object> { { "transcript", transcript } });
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/summary"))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenceToken);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        string error = null;
                        try
                        {
                            Dictionary<string, object> reply = serializer.Deserialize<Dictionary<string, object>>(body);
                            object value;
                            if (reply != null && reply.TryGetValue("error", out value)) error = value as string;
                        }
                        catch (Exception)
                        {
                        }
                        if (string.IsNullOrWhiteSpace(error)) response.EnsureSuccessStatusCode();
                        throw new InvalidOperationException(error);
                    }
                    NoteSummary summary = serializer.Deserialize<NoteSummary>(body);
                    if (summary == null) throw new System.IO.InvalidDataException();
                    return summary;
                }
            }
        }
    }
}
