/*
 * Runs a one-shot command-line mode. It reads a single JSON request line from redirected standard
 * input, dispatches on its action value, writes one JSON response line to standard output, and
 * reports the outcome through Environment.ExitCode. Two actions pass the whole request to
 * PipeChannel.ClientRequestAsync. Any other action goes to RunActionAsync, which either lists
 * servers found by mDNS discovery or refreshes the license and returns its token with a capped
 * lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App.Controls;
using Whisper;
using Strings;

namespace App.Licensing
{
    internal static class StdioBridge
    {
        #region الثوابت
        internal const string IntegrationArgument = "--integration-connection";
        #endregion

        #region الدوال الثابتة
        /// <summary>
        /// Returns false only when args is not exactly the one matching argument, which lets normal
        /// startup continue. Otherwise it returns true, with exit code 2 if either stream is not
        /// redirected and 1 if the request fails.
        /// </summary>
        public static bool TryHandleArgs(string[] args)
        {
            if (args.Length != 1 || args[0] != StringTable.jI())
            {
                return false;
            }
            if (!Console.IsInputRedirected || !Console.IsOutputRedirected)
            {
                Environment.ExitCode = 2;
                return true;
            }
            JavaScriptSerializer serializer;
            StringBuilder lineBuilder;
            int ch;
            Dictionary<string, string> request;
            string action;
            object response;
            // Uses UTF-8 without a byte order mark on both streams, and AutoFlush sends the
            // response at once.
            serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 };
            Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)));
            StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            writer.AutoFlush = true;
            Console.SetOut(writer);
            try
            {
                lineBuilder = new StringBuilder();
                // Reads up to the first newline or end of input. More than 4096 characters throws,
                // which leads to the fixed error line and exit code 1.
                while ((ch = Console.Read()) >= 0 && ch != '\n')
                {
                    if (lineBuilder.Length >= 4096)
                    {
                        throw new ArgumentException();
                    }
                    lineBuilder.Append((char)ch);
                }
                request = serializer.Deserialize<Dictionary<string, string>>(lineBuilder.ToString());
                // A request without the action key is rejected.
                if (!request.TryGetValue(StringTable.ji(), out action))
                {
                    throw new ArgumentException();
                }
                // The async work is awaited synchronously because the whole request is handled and
                // answered inside TryHandleArgs.
                response = action == StringTable.jJ() || action == StringTable.jj() ? PipeChannel.ClientRequestAsync(request, null).GetAwaiter().GetResult() : RunActionAsync(action).GetAwaiter().GetResult();
                Console.WriteLine(serializer.Serialize(response));
            }
            catch
            {
                Console.WriteLine(StringTable.jK());
                Environment.ExitCode = 1;
            }
            return true;
        }

        /// <summary>
        /// Any action other than the two recognized here throws ArgumentException, which the caller
        /// turns into the error line.
        /// </summary>
        private static async Task<object> RunActionAsync(string action)
        {
            if (action == StringTable.aRW())
            {
                IList<ServerEntry> response = await MdnsScanner.DiscoverAllAsync(TimeSpan.FromSeconds(4d), CancellationToken.None);
                List<object> devices = new List<object>();
                foreach (ServerEntry device in response)
                {
                    devices.Add(new { url = device.Url, displayName = device.DisplayName, authentication = device.Authentication });
                }
                return new { version = 1, items = devices };
            }
            if (action != StringTable.aRw())
            {
                throw new ArgumentException();
            }
            NetworkBootstrap.ApplyNetworkDefaults();
            await LicenseManager.Current.RefreshFromServerAsync();
            string text;
            if (!LicenseManager.Current.TryGetToken(out text))
            {
                return new { version = 1, error = StringTable.aRX() };
            }
            LicenseToken snapshot = LicenseParser.ParseLicense(text, null);
            // activeSeconds is the token lifetime in whole seconds, capped at 300. For example,
            // 1,234,567 ms gives 1234, which becomes 300, while 90,500 ms gives 90.
            return new { version = 1, launchKey = text, activeSeconds = Math.Min(300L, snapshot.MonotonicLifetimeMilliseconds / 1000L) };
        }
        #endregion
    }
}
