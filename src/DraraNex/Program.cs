using System;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Licensing;
using Dictation;
using Dictation2;
using Strings;
using Whisper;

namespace DraraNex
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            args = args ?? new string[0];
            // The media-decoding worker that PcmMediaReader starts from this same executable.
            int exitCode;
            if (WorkerEntry.TryRun(args, out exitCode))
            {
                return exitCode;
            }
            // The command-line bridge: one JSON line in, one out.
            if (StdioBridge.TryHandleArgs(args))
            {
                return Environment.ExitCode;
            }
            // The update hand-off: the updater copy installs and relaunches, then exits.
            if (UpdateManager.RunInstallerFromArguments(args))
            {
                return 0;
            }
            UpdateManager.DeleteTempFileFromArguments(args);

            // One instance a user: a second start asks the first to show itself and exits.
            string user = Environment.UserDomainName + "." + Environment.UserName;
            bool created;
            using (EventWaitHandle showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, "DraraNex.ShowRequest." + user, out created))
            using (EventWaitHandle closeRequest = new EventWaitHandle(false, EventResetMode.ManualReset, "DraraNex.CloseRequest." + user))
            {
                if (!created)
                {
                    showRequest.Set();
                    return 0;
                }
                // PipeChannel's client starts the program in the background with this argument.
                bool startHidden = Array.IndexOf(args, StringTable.abZ()) >= 0;
                Localizer.SetLanguage(global::App.Licensing.AppSettings.Load(AppDataPaths.HotkeySettingsFile).UiLanguage);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                LicenseManager.RefreshInBackground();
                UpdateManager.RunUpdateInBackground(closeRequest, Array.Exists(args, UpdateManager.IsRelaunchPreviewFlag));
                Application.Run(new MainForm(showRequest, closeRequest, startHidden));
            }
            return 0;
        }
    }
}
