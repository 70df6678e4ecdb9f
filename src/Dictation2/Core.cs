/*
 * Reads host settings from environment variables, wraps a per-thread JavaScriptSerializer in
 * null-tolerant JSON helpers, logs to the console and a size-capped file, resamples 16-bit PCM
 * between rates, and runs the host that ties these together. BridgeHost.Start builds a
 * TokenRegistry and KeyStore from the ServerConfig paths and starts an HttpGateway around a
 * SpeechEngineHost. It then loads the model on one background task and runs the gateway loop on
 * another. LAN advertisement starts only after the model loads, and Stop, RunLoop's teardown and
 * Dispose all shut it down. The one FileLogger is handed to every component the host creates, so
 * all of them share its lock and failure counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Whisper;

namespace Dictation2
{
    // Host configuration resolved from defaults and environment variables.
    internal sealed class ServerConfig
    {
        public const string DefaultHost = "127.0.0.1";
        public bool AllowLanClients { get; private set; }
        public bool PublishLanDiscovery { get; private set; }
        public const int DefaultPort = 8765;
        public const int DefaultIdleTimeoutSeconds = 120;
        public const int MinIdleTimeoutSeconds = 10;
        public const string DefaultModelName = "openai/whisper-large-v3-turbo";
        public const string DefaultDeviceName = "auto";
        /// <summary>
        /// Minimum length for a legacy token; HasWeakLegacyToken reports any non-empty token
        /// shorter than this.
        /// </summary>
        public const int MinLegacyTokenLength = 16;
        public ServerConfig(string host, int port, string legacyToken, string clientsFilePath, string bridgeExecutablePath, string modelRootPath, string deviceName, int idleTimeoutSeconds, string modelName, bool includeLoopbackPrefix = false, string integrationTokensFilePath = null, bool allowLanClients = false, bool publishLanDiscovery = true)
        {
            Host = host;
            AllowLanClients = allowLanClients;
            PublishLanDiscovery = publishLanDiscovery;
            Port = port;
            LegacyToken = legacyToken;
            ClientsFilePath = clientsFilePath;
            BridgeExecutablePath = bridgeExecutablePath;
            ModelRootPath = modelRootPath;
            DeviceName = deviceName;
            IdleTimeoutSeconds = idleTimeoutSeconds;
            ModelName = modelName;
            IncludeLoopbackPrefix = includeLoopbackPrefix;
            // A blank or whitespace-only path becomes null and any other path is trimmed, so
            // callers only need a null check.
            IntegrationTokensFilePath = string.IsNullOrWhiteSpace(integrationTokensFilePath) ? null : integrationTokensFilePath.Trim();
        }

        public string Host { get; }
        public int Port { get; }
        public string LegacyToken { get; }
        /// <summary>
        /// An empty or missing token is not weak; only a short non-empty one is. For example, a
        /// 10-character token gives true and a 16-character one gives false.
        /// </summary>
        public bool HasWeakLegacyToken
        {
            get { return !string.IsNullOrEmpty(LegacyToken) && LegacyToken.Length < MinLegacyTokenLength; }
        }

        public string ClientsFilePath { get; }
        public string BridgeExecutablePath { get; }
        public string ModelRootPath { get; }
        public string DeviceName { get; }
        public int IdleTimeoutSeconds { get; }
        public string ModelName { get; }
        public bool IncludeLoopbackPrefix { get; }
        public string IntegrationTokensFilePath { get; }

        public static ServerConfig LoadDefault()
        {
            // Takes every value from the environment, with no token override and without the
            // loopback prefix flag.
            return LoadFromEnvironment(null, false);
        }

        public static ServerConfig LoadFromEnvironment(string legacyTokenOverride, bool includeLoopbackPrefix)
        {
            // Each setting falls back to its default when the variable is unset or blank. Numeric
            // settings also fall back when the value can't be parsed or is out of range.
            string host = ReadEnvironmentString(Strings.StringTable.GetString980(), Strings.StringTable.GetString4316());
            // For example, "70000" or "abc" gives DefaultPort 8765, while "8080" is used as is.
            int port = ReadEnvironmentInt(Strings.StringTable.GetString4420(), DefaultPort, 1, 65535);
            // A non-null override, even an empty one, replaces the environment value entirely.
            string legacyToken = legacyTokenOverride == null ? ReadEnvironmentString(Strings.StringTable.GetString4421(), string.Empty).Trim() : legacyTokenOverride.Trim();
            string clientsFilePath = ReadEnvironmentString(Strings.StringTable.GetString4422(), string.Empty).Trim();
            string integrationTokensFilePath = ReadEnvironmentString(Strings.StringTable.GetString4423(), string.Empty).Trim();
            string bridgeExecutableOverride = ReadEnvironmentString(Strings.StringTable.GetString673(), string.Empty);
            // The override may be empty, and FindExecutable receives it either way to pick the
            // executable path.
            string bridgeExecutablePath = SpeechEngineHost.FindExecutable(bridgeExecutableOverride);
            // By default the model root is a folder below the application base directory.
            string modelRootPath = ReadEnvironmentString(Strings.StringTable.GetString4011(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Strings.StringTable.GetString4010(), Strings.StringTable.GetString672()));
            // The name is lower-cased so the accepted device names below match whatever case the
            // environment used.
            string deviceName = ReadEnvironmentString(Strings.StringTable.GetString4004(), Strings.StringTable.GetString663()).ToLowerInvariant();
            // Any value other than the five accepted names falls back to the default device
            // instead of failing.
            if (deviceName != Strings.StringTable.GetString663()
                && deviceName != Strings.StringTable.GetString1134()
                && deviceName != Strings.StringTable.GetString1125()
                && deviceName != Strings.StringTable.GetString4224()
                && deviceName != Strings.StringTable.GetString703())
            {
                deviceName = Strings.StringTable.GetString663();
            }

            // The value is parsed within 1..86400 and then raised to at least 10, so "5" becomes
            // 10, while "0" or "90000" falls back to the default 120.
            int idleTimeoutSeconds = Math.Max(MinIdleTimeoutSeconds, ReadEnvironmentInt(Strings.StringTable.GetString4424(), DefaultIdleTimeoutSeconds, 1, 86400));
            string modelName = ReadEnvironmentString(Strings.StringTable.GetString4425(), Strings.StringTable.GetString987());
            // The last two arguments fix AllowLanClients to false and PublishLanDiscovery to true
            // for any config built from the environment.
            return new ServerConfig(host, port, legacyToken, clientsFilePath, bridgeExecutablePath, modelRootPath, deviceName, idleTimeoutSeconds, modelName, includeLoopbackPrefix, integrationTokensFilePath, false, true);
        }

        private static string ReadEnvironmentString(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            // Returned values are trimmed, and a whitespace-only value counts as unset.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static int ReadEnvironmentInt(string name, int fallback, int minimum, int maximum)
        {
            string text = Environment.GetEnvironmentVariable(name);
            int value;
            // Every failure (unset, unparsable, below minimum or above maximum) yields the
            // fallback; the value is not clamped.
            return string.IsNullOrWhiteSpace(text) || !int.TryParse(text.Trim(), out value) || value < minimum || value > maximum ? fallback : value;
        }
    }

    /// <summary>
    /// Thin helpers around JavaScriptSerializer that return null or false, instead of throwing, for
    /// missing keys, wrong types or bad JSON.
    /// </summary>
    internal static class JsonUtil
    {
        /// <summary>
        /// Limit of 4 MiB on the length of JSON text the serializer accepts.
        /// </summary>
        private const int MaxJsonLength = 4194304;
        /// <summary>
        /// Each thread lazily creates its own serializer on first use, so no instance is ever
        /// shared across threads.
        /// </summary>
        [ThreadStatic]
        private static JavaScriptSerializer serializer;
        private static JavaScriptSerializer Serializer { get {
                if (serializer == null) {
                    JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                    javaScriptSerializer.MaxJsonLength = MaxJsonLength;
                    serializer = javaScriptSerializer;
                }
                return serializer;
            } }
        public static string Serialize(object value)
        {
            return Serializer.Serialize(value);
        }

        public static Dictionary<string, object> Deserialize(string json)
        {
            // Null or empty text yields null without touching the serializer.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            // Parse failures raised as either caught exception type become null. Valid JSON whose
            // top level is not an object, such as an array or a number, also yields null through
            // the as cast.
            try
            {
                return Serializer.DeserializeObject(json) as Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public static string GetString(Dictionary<string, object> dictionary, string key)
        {
            if (dictionary == null)
            {
                return null;
            }

            object value;
            // A value of another type, such as a number, yields null just like a missing key.
            return dictionary.TryGetValue(key, out value) ? value as string : null;
        }

        public static Dictionary<string, object> GetObject(Dictionary<string, object> dictionary, string key)
        {
            if (dictionary == null)
            {
                return null;
            }

            object value;
            return dictionary.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        public static object[] GetArray(Dictionary<string, object> dictionary, string key)
        {
            if (dictionary == null)
            {
                return null;
            }

            object value;
            if (!dictionary.TryGetValue(key, out value))
            {
                return null;
            }

            // An object[] is returned as is; any other IList is copied into a new object[], so
            // callers always get an array they can index.
            object[] array = value as object[];
            if (array != null)
            {
                return array;
            }

            IList list = value as IList;
            if (list == null)
            {
                return null;
            }

            object[] copy = new object[list.Count];
            list.CopyTo(copy, 0);
            return copy;
        }

        public static bool TryGetInt(Dictionary<string, object> dictionary, string key, out int result)
        {
            result = 0;
            if (dictionary == null)
            {
                return false;
            }

            object value;
            // Booleans are rejected up front. Only int values, and long values within int range,
            // are accepted; anything else returns false with result 0.
            if (!dictionary.TryGetValue(key, out value) || value is bool)
            {
                return false;
            }

            if (value is int)
            {
                result = (int)value;
                return true;
            }

            if (value is long)
            {
                long number = (long)value;
                // For example, 3000000000 arrives as a long and is rejected rather than wrapped.
                if (number < int.MinValue || number > int.MaxValue)
                {
                    return false;
                }

                result = (int)number;
                return true;
            }

            return false;
        }

        public static bool TryGetBool(Dictionary<string, object> dictionary, string key, out bool result)
        {
            result = false;
            if (dictionary == null)
            {
                return false;
            }

            object value;
            // Only a real boolean value counts; a string "true" or a number returns false.
            if (!dictionary.TryGetValue(key, out value) || !(value is bool))
            {
                return false;
            }

            result = (bool)value;
            return true;
        }

        public static bool HasKey(Dictionary<string, object> dictionary, string key)
        {
            return dictionary != null && dictionary.ContainsKey(key);
        }

        public static string CreateId(string prefix)
        {
            // The id is the prefix plus the first 16 characters of a new GUID, formatted with the
            // format string from the string table.
            return prefix + Guid.NewGuid().ToString(Strings.StringTable.GetString94()).Substring(0, 16);
        }

        public static Dictionary<string, object> CreateEnvelope(string type)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            // Every envelope gets a fresh id and the given type, and callers add their payload
            // keys afterwards.
            result[Strings.StringTable.GetString4426()] = CreateId(Strings.StringTable.GetString4427());
            result[Strings.StringTable.GetString2519()] = type;
            return result;
        }

        public static Dictionary<string, object> CreateCommand(string action, string value)
        {
            // The same key string serves as the envelope type and as the key that holds the body,
            // so the body sits under the name of its type.
            Dictionary<string, object> result = CreateEnvelope(Strings.StringTable.GetString4322());
            Dictionary<string, object> body = new Dictionary<string, object>();
            body[Strings.StringTable.GetString4428()] = action;
            body[Strings.StringTable.GetString619()] = value;
            result[Strings.StringTable.GetString4322()] = body;
            return result;
        }
    }

    // Appends timestamped diagnostics to a shared log file. Logging must never
    // disturb the dictation flow, so write failures are swallowed once the log
    // has been disabled.
    internal sealed class FileLogger
    {
        public const string LogFileVariable = "DRARANEX_SERVER_LOG_FILE";
        public const string LogDirectoryVariable = "DRARANEX_SERVER_LOG_DIR";
        private const string LogFileName = "draranex-server.log";
        private const string LogFolderName = "logs";
        /// <summary>
        /// Once the file reaches 4 MiB it is rotated before the next append.
        /// </summary>
        private const long MaxLogBytes = 4194304L;
        /// <summary>
        /// After this many consecutive write failures the file is abandoned for the rest of the
        /// logger's life; console output continues.
        /// </summary>
        private const int MaxWriteFailures = 3;
        private readonly string filePath;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Set after the first successful file write, so the log path is printed to the console
        /// only once.
        /// </summary>
        private bool announced;
        /// <summary>
        /// Counts consecutive failures; any successful write resets it to zero.
        /// </summary>
        private int failureCount;
        public FileLogger()
            : this(ResolvePath(null))
        {
        }

        public static FileLogger ForDirectory(string baseDirectory)
        {
            return new FileLogger(ResolvePath(baseDirectory));
        }

        public FileLogger(string path)
        {
            // A null path turns file output off and leaves console output only.
            filePath = string.IsNullOrWhiteSpace(path) ? null : path.Trim();
        }

        public string FilePath { get { return filePath; } }

        public void LogInfo(string message)
        {
            // Info and notice lines go to standard output; only errors go to standard error.
            Write(Strings.StringTable.GetString4429(), message, false);
        }

        public void LogNotice(string message)
        {
            Write(Strings.StringTable.GetString4430(), message, false);
        }

        public void LogError(string message)
        {
            Write(Strings.StringTable.GetString4248(), message, true);
        }

        private void Write(string level, string message, bool isError)
        {
            // The lock keeps console and file lines in the same order across threads and guards
            // the announced and failureCount fields.
            lock (syncRoot)
            {
                string line = Timestamp()
                    + Strings.StringTable.GetString4431()
                    + level
                    + Strings.StringTable.GetString3810()
                    + (message ?? string.Empty);
                WriteConsole(line, isError);
                AppendToFile(line);
            }
        }

        private static string Timestamp()
        {
            // The timestamp uses UTC and the invariant culture, so it does not depend on the
            // machine locale.
            return DateTime.UtcNow.ToString(Strings.StringTable.GetString60(), CultureInfo.InvariantCulture);
        }

        private static void WriteConsole(string line, bool isError)
        {
            try
            {
                if (isError)
                {
                    Console.Error.WriteLine(line);
                }
                else
                {
                    Console.WriteLine(line);
                }
            }
            catch (IOException)
            {
                // The log line is best-effort; the console may be gone.
            }
            catch (ObjectDisposedException)
            {
                // Same for a redirected stream that has been closed.
            }
        }

        private void AppendToFile(string line)
        {
            // Once failureCount reaches the limit, nothing on this path resets it, so file logging
            // stays off until a new logger is created.
            if (filePath == null || failureCount >= MaxWriteFailures)
            {
                return;
            }

            try
            {
                // Missing directories are created on every write, so the log folder comes back if
                // it is deleted while the host runs.
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Rotation happens before the file is opened, so after a move the line lands in
                // the fresh file.
                RotateIfNeeded();
                // The file is reopened for each line. FileShare.ReadWrite lets other readers and
                // writers keep it open at the same time, and UTF-8 without a byte order mark keeps
                // BOM bytes out of the middle of the file.
                using (FileStream stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.WriteLine(line);
                }

                failureCount = 0;
                if (!announced)
                {
                    announced = true;
                    WriteConsole(Timestamp() + Strings.StringTable.GetString4432() + filePath, false);
                }
            }
            catch (Exception ex)
            {
                failureCount++;
                // This condition is met only on the call that reaches the limit, because later
                // calls return early above, so the warning appears once.
                if (failureCount >= MaxWriteFailures)
                {
                    WriteConsole(Timestamp() + Strings.StringTable.GetString4433() + filePath + Strings.StringTable.GetString4434() + ex.Message, true);
                }
            }
        }

        private void RotateIfNeeded()
        {
            FileInfo info = new FileInfo(filePath);
            // Missing files and files under 4194304 bytes are left alone.
            if (!info.Exists || info.Length < MaxLogBytes)
            {
                return;
            }

            // Only one older generation is kept, because an existing rotated file is deleted
            // before the move.
            string rotatedPath = filePath + Strings.StringTable.GetString63();
            // If the delete or move fails, appending continues on the oversized file and the next
            // write tries rotation again.
            try
            {
                if (File.Exists(rotatedPath))
                {
                    File.Delete(rotatedPath);
                }

                File.Move(filePath, rotatedPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Precedence runs from the explicit file variable, to the directory variable, to the given
        /// base directory, to a per-user default. The first two can switch file logging off with a
        /// disabled value.
        /// </summary>
        private static string ResolvePath(string baseDirectory)
        {
            // Explicit overrides first.
            string explicitFile = ReadVariable(Strings.StringTable.GetString4435());
            if (explicitFile != null)
            {
                if (IsDisabledValue(explicitFile))
                {
                    return null;
                }

                return ExpandPath(explicitFile);
            }

            string directory = ReadVariable(Strings.StringTable.GetString4436());
            if (directory != null)
            {
                if (IsDisabledValue(directory))
                {
                    return null;
                }

                string resolved = ExpandPath(directory);
                // If the directory cannot be expanded, file logging is off; it does not fall
                // through to the later options.
                return resolved == null ? null : Path.Combine(resolved, Strings.StringTable.GetString4437());
            }

            if (!string.IsNullOrWhiteSpace(baseDirectory))
            {
                // Unlike the directory variable, a base directory that cannot be expanded falls
                // through to DefaultPath.
                string bridgeDirectory = ExpandPath(baseDirectory);
                if (bridgeDirectory != null)
                {
                    return Path.Combine(bridgeDirectory, Strings.StringTable.GetString4438(), Strings.StringTable.GetString4437());
                }
            }

            return DefaultPath();
        }

        private static string ReadVariable(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (value == null)
            {
                return null;
            }

            value = value.Trim();
            // An unset or whitespace-only variable counts as absent, so it does not shadow the
            // later sources.
            return value.Length == 0 ? null : value;
        }

        private static bool IsDisabledValue(string value)
        {
            // The first two values are matched ignoring case and the last two exactly.
            return string.Equals(value, Strings.StringTable.GetString4405(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, Strings.StringTable.GetString723(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, Strings.StringTable.GetString871(), StringComparison.Ordinal)
                || string.Equals(value, Strings.StringTable.GetString47(), StringComparison.Ordinal);
        }

        private static string DefaultPath()
        {
            string localAppData = null;
            try
            {
                localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            catch (Exception)
            {
                // Fall through to the base directory.
            }

            // If LocalApplicationData is unavailable or empty, the application base directory
            // becomes the root instead.
            if (string.IsNullOrEmpty(localAppData))
            {
                localAppData = AppDomain.CurrentDomain.BaseDirectory;
            }

            if (string.IsNullOrEmpty(localAppData))
            {
                return null;
            }

            try
            {
                return Path.Combine(localAppData, Strings.StringTable.GetString65(), Strings.StringTable.GetString4438(), Strings.StringTable.GetString4437());
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ExpandPath(string path)
        {
            try
            {
                // %NAME% references are expanded, and a relative result is anchored at the
                // application base directory rather than the current working directory.
                string expanded = Environment.ExpandEnvironmentVariables(path);
                if (!Path.IsPathRooted(expanded))
                {
                    expanded = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, expanded);
                }

                // Any failure while expanding or normalizing returns null, which callers treat as
                // having no path.
                return Path.GetFullPath(expanded);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    // Linear-interpolation resampler for 16-bit little-endian PCM. It keeps
    // stream state so the output is continuous across chunk boundaries, and a
    // windowed-sinc low-pass filter guards against aliasing.
    internal sealed class AudioResampler
    {
        /// <summary>
        /// An odd count gives a single center tap, so the filter is symmetric with 50 taps on each
        /// side.
        /// </summary>
        public const int FilterTapCount = 101;
        private readonly int sourceSampleRate;
        private readonly int targetSampleRate;
        /// <summary>
        /// Input samples advanced per output sample: 48000 to 16000 gives 3.0, and 16000 to 48000
        /// gives about 0.333.
        /// </summary>
        private readonly double step;
        private readonly double[] taps;
        /// <summary>
        /// The last FilterTapCount - 1 filter inputs, kept between calls.
        /// </summary>
        private readonly double[] history;
        /// <summary>
        /// Input samples that interpolation has not fully consumed; they are prepended to the next
        /// chunk.
        /// </summary>
        private double[] carry;
        /// <summary>
        /// Fractional read position of the next output sample, measured from the start of carry.
        /// </summary>
        private double position;
        public AudioResampler(int sourceSampleRate, int targetSampleRate)
        {
            if (sourceSampleRate <= 0)
            {
                throw new ArgumentOutOfRangeException(Strings.StringTable.GetString2438());
            }

            if (targetSampleRate <= 0)
            {
                throw new ArgumentOutOfRangeException(Strings.StringTable.GetString4439());
            }

            this.sourceSampleRate = sourceSampleRate;
            this.targetSampleRate = targetSampleRate;
            step = (double)sourceSampleRate / targetSampleRate;
            carry = EmptySamples;
            position = 0D;
            // Equal rates skip filtering and interpolation entirely, which IsPassthrough reports.
            if (sourceSampleRate == targetSampleRate)
            {
                taps = null;
                history = null;
            }
            else
            {
                int fastestRate = Math.Max(sourceSampleRate, targetSampleRate);
                // The cutoff is 45% of the slower rate, normalized by the faster rate; for 48000
                // to 16000 that is 7200 / 48000 = 0.15.
                double cutoff = 0.45 * Math.Min(sourceSampleRate, targetSampleRate);
                taps = CreateTaps(cutoff / fastestRate);
                history = new double[FilterTapCount - 1];
            }
        }

        public int SourceSampleRate { get { return sourceSampleRate; } }
        public int TargetSampleRate { get { return targetSampleRate; } }
        public bool IsPassthrough { get { return taps == null; } }
        public byte[] Resample(byte[] data)
        {
            // A null array is passed on to ResampleSamples, which throws ArgumentNullException.
            return ResampleSamples(data, data == null ? 0 : data.Length);
        }

        public byte[] ResampleSamples(byte[] data, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException(Strings.StringTable.GetString2437());
            }

            if (count < 0 || count > data.Length)
            {
                throw new ArgumentOutOfRangeException(Strings.StringTable.GetString4440());
            }

            // A trailing odd byte is dropped, so a count of 7 is treated as 6; the byte is not
            // carried over to the next call.
            count -= count % 2;
            if (taps == null)
            {
                if (count == data.Length)
                {
                    // When no trimming is needed, the caller's own array is returned rather than a
                    // copy, so later changes to it show in the result.
                    return data;
                }

                byte[] pass = new byte[count];
                Buffer.BlockCopy(data, 0, pass, 0, count);
                return pass;
            }

            double[] samples = ToSamples(data, count);
            // Downsampling filters before samples are dropped, while upsampling interpolates first
            // and filters afterwards. Either way the filter runs at the faster rate, which matches
            // how the cutoff was normalized.
            if (sourceSampleRate > targetSampleRate)
            {
                samples = Filter(samples);
            }

            double[] resampled = Interpolate(samples);
            if (sourceSampleRate < targetSampleRate)
            {
                resampled = Filter(resampled);
            }

            return ToBytes(resampled);
        }

        private static double[] ToSamples(byte[] data, int count)
        {
            double[] samples = new double[count / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                int offset = i * 2;
                // The bytes are assembled little-endian and cast to short to restore the sign; for
                // example, bytes 0x00 and 0x80 give -32768, which maps to -1.0.
                short sample = (short)(data[offset] | (data[offset + 1] << 8));
                samples[i] = sample / 32768D;
            }

            return samples;
        }

        private static byte[] ToBytes(double[] samples)
        {
            byte[] bytes = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                // Full-scale +1.0 scales to 32768, which does not fit in a short, so it is clamped
                // to 32767.
                double scaled = Math.Round(samples[i] * 32768D, MidpointRounding.AwayFromZero);
                if (scaled > 32767D)
                {
                    scaled = 32767D;
                }
                else if (scaled < -32768D)
                {
                    scaled = -32768D;
                }

                short sample = (short)scaled;
                // The low byte comes first, matching the little-endian input.
                bytes[i * 2] = (byte)(sample & 255);
                bytes[i * 2 + 1] = (byte)((sample >> 8) & 255);
            }

            return bytes;
        }

        // FIR low-pass filter; the last input samples are kept as history so
        // the filter runs on without a seam across chunks.
        private double[] Filter(double[] samples)
        {
            if (samples.Length == 0)
            {
                return samples;
            }

            int tapCount = taps.Length;
            int capacity = history.Length;
            double[] filtered = new double[samples.Length];
            // Direct convolution costs 101 multiplies per output sample.
            for (int i = 0; i < samples.Length; i++)
            {
                double acc = 0D;
                for (int k = 0; k < tapCount; k++)
                {
                    int index = i - k;
                    // Negative indexes reach back into history; for example, i = 0 and k = 1 read
                    // history[99], the newest sample of the previous chunk.
                    double previous = index >= 0 ? samples[index] : history[capacity + index];
                    acc += taps[k] * previous;
                }

                filtered[i] = acc;
            }

            if (samples.Length >= capacity)
            {
                // A chunk of at least 100 samples simply leaves its last 100 samples as the new
                // history.
                Array.Copy(samples, samples.Length - capacity, history, 0, capacity);
            }
            else
            {
                // History shorter than the chunk: shift it left first, then
                // append the chunk, so the tail stays contiguous in time.
                Array.Copy(history, samples.Length, history, 0, capacity - samples.Length);
                Array.Copy(samples, 0, history, capacity - samples.Length, samples.Length);
            }

            return filtered;
        }

        private double[] Interpolate(double[] samples)
        {
            double[] input;
            if (carry.Length == 0)
            {
                input = samples;
            }
            else
            {
                input = new double[carry.Length + samples.Length];
                Array.Copy(carry, 0, input, 0, carry.Length);
                Array.Copy(samples, 0, input, carry.Length, samples.Length);
            }

            int last = input.Length - 1;
            if (last < 0 || position > last)
            {
                // Nothing assembled yet, or the whole stream fit in less than one
                // output position: retain everything and wait for more input.
                carry = input;
                return EmptySamples;
            }

            // Counts the output positions that fit at or before the last input sample. Trace for
            // 48000 to 16000 with a first chunk of 10 samples: last is 9 and position is 0, so
            // count is 4, reading positions 0, 3, 6 and 9.
            int count = (int)((last - position) / step) + 1;
            double[] output = new double[count];
            for (int i = 0; i < count; i++)
            {
                double readPosition = position + step * i;
                int left = (int)readPosition;
                // Only a position that lands on the last sample can reach here; it has no right
                // neighbour, so that sample is copied directly.
                if (left >= last)
                {
                    output[i] = input[last];
                    continue;
                }

                double fraction = readPosition - left;
                output[i] = input[left] + ((input[left + 1] - input[left]) * fraction);
            }

            // This is the next read position. In the trace it is 12, beyond last, so next clamps
            // to 9, carry keeps input[9] and position becomes 3. A following chunk of 10 samples
            // then reads at 3, 6 and 9 of the 11-sample input, which are the original indexes 12,
            // 15 and 18.
            double oldest = position + (step * count);
            int next = (int)oldest;
            if (next > last)
            {
                next = last;
            }
            else if (next < 0)
            {
                next = 0;
            }

            // The remainder keeps the input from next onwards, so the left neighbour of the next
            // read position stays available.
            double[] remainder = new double[input.Length - next];
            Array.Copy(input, next, remainder, 0, remainder.Length);
            carry = remainder;
            position = oldest - next;
            return output;
        }

        private static double[] CreateTaps(double cutoff)
        {
            double[] coefficients = new double[FilterTapCount];
            int half = FilterTapCount / 2;  // 50: symmetric about the middle tap.
            double sum = 0D;
            for (int i = 0; i < FilterTapCount; i++)
            {
                double offset = i - half;
                // Ideal low-pass impulse response for the normalized cutoff, centred on the middle
                // tap.
                double arg = 2D * cutoff * Sinc(2D * cutoff * offset);
                // Hamming windowing suppresses the ripple that a bare
                // truncated sinc leaves.
                arg *= 0.54D - (0.46D * Math.Cos(2D * Math.PI * i / (FilterTapCount - 1)));
                coefficients[i] = arg;
                sum += arg;
            }

            // Keep DC gain at unity so the filter does not change overall level.
            if (sum != 0D)
            {
                for (int i = 0; i < FilterTapCount; i++)
                {
                    // After this loop the taps sum to 1.
                    coefficients[i] /= sum;
                }
            }

            return coefficients;
        }

        private static double Sinc(double x)
        {
            // Covers the centre tap, where sin(x)/x would be 0/0, by returning its limit of 1.
            if (Math.Abs(x) < 1E-12)
            {
                return 1D;
            }

            double s = Math.PI * x;
            return Math.Sin(s) / s;
        }

        /// <summary>
        /// Shared zero-length array used as the initial carry and as the result when no output is
        /// ready yet; it is never written to.
        /// </summary>
        private static readonly double[] EmptySamples = new double[0];
    }

    // Backend state codes and their display names.
    internal static class StateNames
    {
        public const int Idle = 0;
        public const int Ready = 1;
        public const int Dictating = 2;
        public const int Failed = 3;
        public const int Stopped = 4;
        /// <summary>
        /// Idle and any unknown code get the same fallback name.
        /// </summary>
        public static string GetStateName(int state)
        {
            if (state == Ready)
            {
                return Strings.StringTable.GetString2109();
            }

            if (state == Dictating)
            {
                return Strings.StringTable.GetString4441();
            }

            if (state == Failed)
            {
                return Strings.StringTable.GetString4442();
            }

            if (state == Stopped)
            {
                return Strings.StringTable.GetString4443();
            }

            return Strings.StringTable.GetString4444();
        }
    }

    // Owns the host lifetime: the token registries, the speech engine bridge,
    // the gateway and the optional LAN advertisement.
    internal sealed class BridgeHost : IDisposable
    {
        /// <summary>
        /// Upper bound on how long Dispose waits for the run loop before tearing components down
        /// itself.
        /// </summary>
        private const int ShutdownTimeoutMilliseconds = 10000;
        private readonly ServerConfig config;
        private readonly FileLogger logger;
        /// <summary>
        /// When true, Start refuses a non-loopback host unless an environment variable explicitly
        /// allows it.
        /// </summary>
        private readonly bool requireLoopbackHost;
        /// <summary>
        /// Guarded by modelLock together with engine, so SetModel and Start agree on which model
        /// the engine receives.
        /// </summary>
        private string modelOverride;
        private readonly Func<string, LicenseToken> tokenParser;
        private TokenRegistry tokenRegistry;
        private KeyStore keyStore;
        private SpeechEngineHost engine;
        private HttpGateway gateway;
        private MdnsAdvertiser advertiser;
        private CancellationTokenSource cancellation;
        private Task runTask;
        private string failureMessage;
        private int exitCode;
        private bool started;
        /// <summary>
        /// Set by StopDiscovery(true) and never cleared. Once set, State reports Stopped and
        /// StartDiscovery refuses to publish.
        /// </summary>
        private volatile bool discoveryStopped;
        private volatile bool disposed;
        private readonly object modelLock = new object();
        private readonly object discoveryLock = new object();
        public BridgeHost(ServerConfig config, FileLogger logger)
            : this(config, logger, false)
        {
        }

        public BridgeHost(ServerConfig config, FileLogger logger, bool requireLoopbackHost)
            : this(config, logger, requireLoopbackHost, null)
        {
        }

        public BridgeHost(ServerConfig config, FileLogger logger, bool requireLoopbackHost, string modelOverride)
            : this(config, logger, requireLoopbackHost, modelOverride, null)
        {
        }

        // Switches the model; a running engine is told right away.
        public void SetModel(string model)
        {
            LicenseParser.FormatServerToken(model);
            SpeechEngineHost current;
            // Storing the model and reading engine under one lock pairs with Start. Either
            // SetModel sees the engine and sends the model itself, or Start sees the changed
            // override and sends it.
            lock (modelLock)
            {
                modelOverride = model;
                current = engine;
            }

            // Before Start publishes the engine, the new model is only remembered, and it is used
            // when the engine is created.
            if (current != null)
            {
                current.SendCommand(model);
            }
        }

        /// <summary>
        /// The token parser is passed unchanged to HttpGateway; the public constructors pass null.
        /// </summary>
        internal BridgeHost(ServerConfig config, FileLogger logger, bool requireLoopbackHost, string modelOverride, Func<string, LicenseToken> tokenParser)
        {
            this.config = config;
            this.logger = logger;
            this.requireLoopbackHost = requireLoopbackHost;
            this.modelOverride = modelOverride;
            this.tokenParser = tokenParser;
        }

        public ServerConfig Config { get { return config; } }
        public string LogFilePath { get { return logger.FilePath; } }
        public string ListenPrefix
        {
            get
            {
                HttpGateway server = gateway;
                // Until the gateway exists, a prefix is built from the configured host and port.
                return server != null ? server.Prefix : Strings.StringTable.GetString1779() + config.Host + Strings.StringTable.GetString1122() + config.Port.ToString(CultureInfo.InvariantCulture) + Strings.StringTable.GetString532();
            }
        }

        public int ExitCode { get { return exitCode; } }
        public bool IsCompleted
        {
            get
            {
                Task task = runTask;
                // A host that was never started counts as completed.
                return task == null || task.IsCompleted;
            }
        }

        public int State
        {
            get
            {
                // A host that never started reads as Idle, and one whose run loop has finished
                // reads as Stopped.
                if (!started || IsCompleted)
                {
                    return started ? StateNames.Stopped : StateNames.Idle;
                }

                // Checks run in priority order: stop request, run failure, active dictation, then
                // the engine's load status.
                if (discoveryStopped)
                {
                    return StateNames.Stopped;
                }

                if (failureMessage != null)
                {
                    return StateNames.Failed;
                }

                HttpGateway server = gateway;
                if (server != null && server.Dictating)
                {
                    return StateNames.Dictating;
                }

                SpeechEngineHost current = engine;
                if (current == null)
                {
                    return StateNames.Idle;
                }

                if (current.Loaded)
                {
                    return StateNames.Ready;
                }

                if (!string.IsNullOrEmpty(current.LoadError))
                {
                    return StateNames.Failed;
                }

                // The engine exists but is neither loaded nor failed, which reads as Idle while it
                // loads.
                return StateNames.Idle;
            }
        }

        public string StatusDetail
        {
            get
            {
                // A run-loop failure message takes precedence over the engine's load error, and an
                // empty load error becomes null.
                if (failureMessage != null)
                {
                    return failureMessage;
                }

                SpeechEngineHost current = engine;
                if (current == null)
                {
                    return null;
                }

                string loadError = current.LoadError;
                return string.IsNullOrEmpty(loadError) ? null : loadError;
            }
        }

        public int AuthorizedClients
        {
            get
            {
                TokenRegistry registry = tokenRegistry;
                if (registry == null)
                {
                    // -1 means the count is unknown, either because there is no registry yet or
                    // because counting threw.
                    return -1;
                }

                try
                {
                    return registry.EntryCount();
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        public bool Start(out string error)
        {
            StartupWorker worker = new StartupWorker();
            worker.owner = this;
            error = null;
            // A second call after a successful Start returns true without side effects. A failed
            // Start leaves started false, so Start can be called again.
            if (started)
            {
                return true;
            }

            // Loopback enforcement applies only when the host was constructed with
            // requireLoopbackHost.
            if (requireLoopbackHost && !IsLoopbackHost(config.Host) && !IsNonLoopbackAllowed())
            {
                error = Strings.StringTable.GetString4445() + config.Host + Strings.StringTable.GetString4446();
                return false;
            }

            tokenRegistry = new TokenRegistry(config.ClientsFilePath, config.LegacyToken, logger);
            keyStore = new KeyStore(config.IntegrationTokensFilePath, logger);
            // This is -1 when counting failed, which also blocks startup below unless a legacy
            // token is set.
            int clientCount = CountClients(tokenRegistry);
            if (tokenRegistry.HasRegistryFile)
            {
                logger.LogInfo(Strings.StringTable.GetString4447() + config.ClientsFilePath + Strings.StringTable.GetString4448() + (clientCount < 0 ? Strings.StringTable.GetString2382() : clientCount.ToString(CultureInfo.InvariantCulture)));
            }

            // With no legacy token and no countable clients, nobody could authenticate, so startup
            // stops here.
            if (string.IsNullOrEmpty(config.LegacyToken) && clientCount <= 0)
            {
                error = Strings.StringTable.GetString4449();
                return false;
            }

            string model;
            lock (modelLock)
            {
                model = modelOverride;
            }

            worker.bridge = new SpeechEngineHost(config.BridgeExecutablePath, config.ModelRootPath, config.DeviceName, logger, model);
            HttpGateway server = new HttpGateway(config, tokenRegistry, keyStore, worker.bridge, logger, tokenParser);
            CancellationTokenSource source = new CancellationTokenSource();
            try
            {
                // If the gateway fails to start, everything created for this attempt is disposed
                // and engine, gateway and cancellation stay unset.
                server.Start();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                DisposeQuietly(server);
                DisposeQuietly(worker.bridge);
                DisposeQuietly(source);
                return false;
            }

            lock (modelLock)
            {
                // SetModel may have run between the earlier model read and this point. If it set a
                // different non-empty model, that model is sent now, before the engine is
                // published.
                if (!string.Equals(modelOverride, model, StringComparison.Ordinal) && !string.IsNullOrEmpty(modelOverride))
                {
                    worker.bridge.SendCommand(modelOverride);
                }

                engine = worker.bridge;
            }

            gateway = server;
            cancellation = source;
            started = true;
            logger.LogInfo(Strings.StringTable.GetString4450() + config.BridgeExecutablePath);
            logger.LogInfo(Strings.StringTable.GetString4451() + config.ModelRootPath);
            logger.LogInfo(Strings.StringTable.GetString4452() + config.ModelName + Strings.StringTable.GetString995() + config.DeviceName + Strings.StringTable.GetString4453() + config.IdleTimeoutSeconds.ToString(CultureInfo.InvariantCulture));
            // Model loading runs in the background, so Start returns before the model is ready and
            // State shows the progress; the host does not track this task.
            Task.Run(new Action(worker.Run));
            // runTask tracks the gateway loop, which drives IsCompleted, State and
            // WaitForCompletion.
            runTask = Task.Run(new Func<Task>(RunLoop));
            return true;
        }

        public void Stop()
        {
            CancellationTokenSource source = cancellation;
            // Calling Stop before a successful Start does nothing.
            if (source == null)
            {
                return;
            }

            // Discovery is stopped permanently before cancelling, so a model load that finishes
            // afterwards cannot restart advertisement.
            StopDiscovery(true);
            try
            {
                // RunLoop disposes the source when it ends, so a late Stop may hit
                // ObjectDisposedException, which is ignored.
                source.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (AggregateException)
            {
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds)
        {
            Task task = runTask;
            if (task == null)
            {
                return true;
            }

            try
            {
                // False means the timeout passed while the loop was still running.
                return task.Wait(timeoutMilliseconds);
            }
            catch (Exception)
            {
                // Any exception from the wait is treated as completion.
                return true;
            }
        }

        // Runs the gateway until it ends, then releases everything it used.
        private async Task RunLoop()
        {
            Exception failure = null;
            try
            {
                // Cancellation through Stop ends the loop normally and leaves exitCode at 0; any
                // other exception is recorded as the failure.
                await gateway.RunAsync(cancellation.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            if (failure != null)
            {
                failureMessage = failure.Message;
                // After this, StatusDetail returns the failure message and ExitCode reports 1.
                exitCode = 1;
                logger.LogError(Strings.StringTable.GetString4787() + failure.Message);
            }

            // Teardown runs on every exit path, including cancellation.
            StopDiscovery(true);
            DisposeQuietly(gateway);
            DisposeQuietly(engine);
            DisposeQuietly(cancellation);
            logger.LogInfo(Strings.StringTable.GetString4788());
        }

        private void StartDiscovery()
        {
            lock (discoveryLock)
            {
                // Nothing is published when LAN discovery is disabled, discovery was stopped for
                // good, the host is disposed, or an advertiser is already running.
                if (!config.PublishLanDiscovery || discoveryStopped || disposed || advertiser != null)
                {
                    return;
                }

                MdnsAdvertiser publisher = MdnsAdvertiser.Create(config, logger);
                // A null result from Create leaves advertiser null, so a later call may try again.
                if (publisher != null)
                {
                    advertiser = publisher;
                }
            }
        }

        private void StopDiscovery(bool permanently = false)
        {
            MdnsAdvertiser publisher;
            lock (discoveryLock)
            {
                if (permanently)
                {
                    discoveryStopped = true;
                }

                publisher = advertiser;
                advertiser = null;
            }

            // The advertiser is disposed outside the lock, so a slow shutdown does not block
            // callers waiting on discoveryLock.
            DisposeQuietly(publisher);
        }

        private static bool IsLoopbackHost(string value)
        {
            string host = value == null ? string.Empty : value.Trim();
            // Three loopback spellings are accepted, and the third is compared ignoring case.
            return string.Equals(host, Strings.StringTable.GetString4316(), StringComparison.Ordinal) || string.Equals(host, Strings.StringTable.GetString4454(), StringComparison.Ordinal) || string.Equals(host, Strings.StringTable.GetString4407(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNonLoopbackAllowed()
        {
            string value = Environment.GetEnvironmentVariable(Strings.StringTable.GetString4455());
            // Only an exact match after trimming allows a non-loopback host.
            return value != null && value.Trim() == Strings.StringTable.GetString530();
        }

        private int CountClients(TokenRegistry registry)
        {
            try
            {
                return registry.EntryCount();
            }
            catch (Exception ex)
            {
                // A counting failure is logged as a notice and returned as -1 instead of aborting
                // Start.
                logger.LogNotice(Strings.StringTable.GetString4335() + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Null is ignored and exceptions from Dispose are swallowed, so one failing resource does
        /// not stop the teardown of the rest.
        /// </summary>
        private static void DisposeQuietly(IDisposable disposable)
        {
            if (disposable == null)
            {
                return;
            }

            try
            {
                disposable.Dispose();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            // The disposed flag is set under discoveryLock, where StartDiscovery also checks it,
            // so nothing can be published after this point; repeated Dispose calls return here.
            lock (discoveryLock)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
            }

            Stop();
            // Waits up to 10 seconds for RunLoop's own teardown, then disposes the components
            // again in case the loop had not finished.
            WaitForCompletion(ShutdownTimeoutMilliseconds);
            StopDiscovery(false);
            DisposeQuietly(gateway);
            DisposeQuietly(engine);
            DisposeQuietly(cancellation);
        }

        private sealed class StartupWorker
        {
            /// <summary>
            /// Holds the engine and its owning host for the background load task that Start
            /// launches.
            /// </summary>
            public SpeechEngineHost bridge;
            public BridgeHost owner;
            public StartupWorker()
            {
            }

            public void Run()
            {
                try
                {
                    // Discovery starts only after the model has loaded; a load failure is logged
                    // and leaves the host unadvertised.
                    bridge.StartAndAwaitLoad();
                    owner.logger.LogInfo(Strings.StringTable.GetString4785());
                    owner.StartDiscovery();
                }
                catch (ObjectDisposedException)
                {
                    // Shutdown won the race; the late result is discarded.
                }
                catch (Exception ex)
                {
                    owner.logger.LogError(string.Concat(Strings.StringTable.GetString4786(), ex.Message));
                }
            }
        }
    }
}
