/*
 * Hosts a borderless, fixed-size window with rounded corners that is also registered as an
 * application-wide message filter. The constructor loads and normalizes settings from app-data
 * files, writes them back, builds the controls and tray menu, starts the keyboard hotkey, a 350 ms
 * poll timer and a pipe channel, and then starts two background threads that wait on the show and
 * close handles it was given. SetVisibleCore can keep the first show hidden, and OnHandleCreated
 * posts any callbacks queued in PendingActions to the UI thread once. A normal close only hides
 * the window to the tray. Teardown runs only when IsClosing is set or Windows or Task Manager ends
 * the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using App.Licensing;
using Dictation2;
using Strings;
using DraraNex;
using Whisper;
using AppSettings = App.Licensing.AppSettings;

namespace Dictation
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        private const int PaddingDefault = 8;
        private const int RowHeight = 58;
        private const int ButtonWidth = 120;
        private const int ButtonHeight = 58;
        private const int PanelWidth = 236;
        private const int PanelHeight = 68;
        private const int FormWidth = 264;
        private const int FormHeight = 876;
        private const int LabelWidth = 156;
        private const int LabelHeight = 244;
        private const int IconMargin = 16;
        private const int IconSize = 20;
        private const int SpacingSmall = 28;
        private const int ItemHeight = 46;

        /// <summary>
        /// Supplied by the creator and stored before anything else in the constructor. The two
        /// background threads started at its end run ListenForShowRequests and
        /// ListenForCloseRequests.
        /// </summary>
        private readonly EventWaitHandle ShowRequestHandle;
        private readonly EventWaitHandle CloseRequestHandle;
        /// <summary>
        /// Built from AppSettings only after the constructor has forced the language and toggle
        /// mode, so it sees the final values. It is disposed in OnFormClosing, and so is
        /// PendingHotkey when it is not null.
        /// </summary>
        private readonly KeyboardShortcutHotkey KeyboardHotkey;
        private KeyboardShortcutHotkey PendingHotkey;
        private LanguageSettings LanguagePreferences;
        private bool TextPreferencesLoaded;
        private bool IsStarting;
        /// <summary>
        /// Created by CreateSession from CurrentProfile during construction and disposed during
        /// teardown when not null.
        /// </summary>
        private IRecordingSession Session;
        /// <summary>
        /// CurrentProfile starts as a Clone of DefaultProfile. DefaultProfile comes from
        /// ServerSettings.LoadOrDefault, which is given a licensed default to fall back on.
        /// </summary>
        private ServerSettings CurrentProfile;
        private ServerSettings DefaultProfile;
        private CancellationTokenSource ActiveCancellation;
        private PipeChannel PipeServer;
        private int RetryCount;
        private readonly List<ServerEntry> PendingItems = new List<ServerEntry>();
        private bool IsToggleQueued;
        private bool IsPaused;
        private int SelectedIndex = -1;
        private DictationSession2 AudioEngine;
        private BackendKind EngineKind;
        private string EngineLanguage = string.Empty;
        private string EngineId = string.Empty;
        private WhisperExecutionProvider ExecutionProvider;
        private string PendingMessage = string.Empty;
        private bool IsAccelerationProbed;
        private bool IsAccelerationAvailable;
        private string AccelerationDetail = string.Empty;
        private AccelerationInfo DetectedAcceleration;

        private readonly TranscriptionStore HistoryStore;
        /// <summary>
        /// Ticks every 350 ms into OnPollTimerTick. It is the only timer the constructor starts,
        /// and OnFormClosing stops and disposes it.
        /// </summary>
        private readonly System.Windows.Forms.Timer PollTimer;
        private readonly Panel HeaderPanel;
        private readonly Label StatusLabel;
        private readonly ProgressBar LoadProgress;
        private readonly SegmentedSelector modeSelector;
        private readonly SegmentedSelector SensitivitySelector;
        private readonly SegmentedSelector ServerModeSelector;
        private readonly SegmentedSelector PremiumCorrectionSelector;
        private readonly IntegrationConnection AudioRecorder;
        private readonly FancyComboBox LanguageBox;
        private readonly ShortcutBox ShortcutField;
        private readonly Label TitleLabel;
        private readonly Label SubtitleLabel;
        private readonly Label HintLabel;
        private readonly Label DetailLabel;
        private readonly Label ErrorLabel;
        private readonly Label WarningLabel;
        private readonly ActionButton HeaderGlyph;
        private readonly Label CaptionLabel;
        private readonly Label ValueLabel;
        private readonly Label UnitLabel;
        private readonly ActionButton RecordGlyph;
        private readonly ActionButton PauseGlyph;
        private readonly ActionButton StopGlyph;
        private readonly ActionButton CopyGlyph;
        private readonly ActionButton SaveGlyph;
        private readonly ActionButton OpenGlyph;
        private readonly ActionButton ClearGlyph;
        private readonly ActionButton ExportGlyph;
        private readonly Button MinimizeButton;
        private readonly Button CloseButton;
        private readonly LinkLabel HelpLink;
        private readonly ActionButton MinimizeGlyph;
        private readonly ActionButton CloseGlyph;
        private readonly SpeakerButton MicrophoneButton;
        private readonly SpinBox SilenceTimeoutSpinner;
        private readonly NumberSpinner ServerPortSpinner;
        private readonly RecordButton RecordingButton;
        private readonly Button SettingsButton;
        private readonly CheckBox AutoStartCheckBox;
        private string ClipboardText;
        /// <summary>
        /// Set once in the constructor from WindowLayout.IsVersionSupported and never changed
        /// afterwards.
        /// </summary>
        private readonly bool IsLicensed;
        /// <summary>
        /// Configured for 900 ms with OnRestoreClipboard as its handler, but not started in the
        /// constructor. OnFormClosing stops and disposes it after RestoreClipboard has run.
        /// </summary>
        private readonly System.Windows.Forms.Timer AutoHideTimer;
        /// <summary>
        /// Configured for 30000 ms with OnClipboardTimer as its handler and not started in the
        /// constructor. It is disposed on close.
        /// </summary>
        private readonly System.Windows.Forms.Timer HealthTimer;
        private string LastError;
        private readonly ContextMenuStrip TrayMenu;
        private readonly ToolTip toolTip;
        private readonly NotifyIcon trayIcon;
        private readonly ContextMenuStrip RecordingMenu;
        private readonly ToolStripMenuItem ShowItem;
        private readonly ToolStripMenuItem ExitItem;
        private readonly ToolStripMenuItem PauseItem;
        private readonly ToolStripMenuItem LicenseStatusItem;
        private readonly ToolStripMenuItem SettingsItem;
        private readonly ToolStripMenuItem HistoryItem;
        private readonly ToolStripMenuItem AboutItem;
        private readonly ToolStripMenuItem HelpItem;
        private readonly ToolStripMenuItem QuitItem;
        /// <summary>
        /// Holds LicenseManager.Current. Its StateChanged event is wired to RunDeferredStartup
        /// early in the constructor, before any settings are loaded.
        /// </summary>
        private readonly LicenseManager AppState;

        private Icon TrayIconImage;

        private AuthorizationDialog ActiveWindow;
        private AppSettings pendingSettings;
        private bool BalloonShown;
        private bool StartHidden;
        /// <summary>
        /// Both scale factors start at 1.0, meaning no scaling until something assigns a measured
        /// value.
        /// </summary>
        private float DpiScaleX = 1.0F;
        private float DpiScaleY = 1.0F;
        private readonly LayoutScaler ControlTheme = new LayoutScaler();
        private bool IsDragging;
        private bool IsResizing;
        private bool IsCollapsed;
        private string LastPhrase = string.Empty;
        private IList<AudioDevice> ResultItems;
        private AudioDevice SelectedResult;

        private TranscriptSource SpeechSensitivity;
        private AppSettings AppSettings;
        private IRecordingSession activeSession;
        private bool IsListening;
        private bool IsInitialized;
        private DateTime LastActivity;
        private nint ForegroundWindow = IntPtr.Zero;
        private readonly WindowTextCache TextByWindow = new WindowTextCache();
        private readonly InputBuffer TextInjector = new InputBuffer();
        private readonly ForegroundMonitor BackgroundWorker = new ForegroundMonitor();
        private bool IsSaving;
        private IDataObject PendingClipboard;
        private bool IsMuted;
        private bool IsRecognizing;
        private string TranscriptPath;
        private bool IsPlaying;
        private bool IsEnabled;
        private Point DragOrigin;
        private Point LastCursor;
        private Control FocusedControl;
        /// <summary>
        /// While this is false, OnFormClosing cancels any close that Windows or Task Manager did
        /// not cause and hides the window to the tray instead.
        /// </summary>
        private bool IsClosing;
        private bool isCancelling;
        private bool IsDirty;
        private bool IsConnected;
        private bool IsScrolling;
        private TranscriptionRunner FileTranscriptionRunner;
        private IRecordingSession CurrentSession;
        private CancellationTokenSource PlaybackCancellation;
        private long StartTicks;
        private bool IsResetPending;
        private bool IsStartPending;
        private bool IsAwaitingDictation;
        private bool IsForcedProbePending;
        private bool IsConfigChangePending;
        private ServerSettings PendingConfig;
        private bool IsOverlayHidden;
        /// <summary>
        /// Starts at CompactWindowSize, not DefaultWindowSize, which the constructor uses for the
        /// form's own size.
        /// </summary>
        private Size ClientSizeCache = CompactWindowSize;
        private bool IsFillingControls;
        private bool IsUpdatingServerControls;
        private bool IsHistoryVisible;
        private bool IsLicenseBlocked;
        private bool IsFiltered;
        private bool IsSorted;
        private bool IsGrouped;
        private bool IsExpanded;
        private CancellationTokenSource TranscriptionCancellation;
        private TranscriptionMode? ActiveMode;
        private bool IsLoaded;
        private DictationMode DisplaySettings;
        private readonly App.Controls.TranscriptBuffer ProgressTracker = new App.Controls.TranscriptBuffer();
        private string CurrentModel = string.Empty;
        private string CurrentLanguage = string.Empty;
        private DateTime LastSaveTime = DateTime.MinValue;
        private DateTime LastRecognitionTime = DateTime.MinValue;
        private bool IsAutoRecording;
        private bool IsIdle;
        private bool IsConfirmed;
        private readonly TextReplacer TargetTextReplacer = new TextReplacer();
        private nint PreviousWindow;
        private readonly EditHistory UiCallbackQueue = new EditHistory();
        private bool IsSoundEnabled = true;
        private bool IsSearchActive;
        private string SearchText = string.Empty;
        private string TitleText = string.Empty;
        private string FooterText = string.Empty;
        private string HeaderText = string.Empty;
        private string DetailText = string.Empty;
        private nint ShellHandle = IntPtr.Zero;
        private int SelectedRow = -1;
        private bool IsRestoring;
        private bool IsBlocked;
        private long LastTickCount;
        private long ElapsedTicks;
        /// <summary>
        /// Guards every read and swap of PendingActions, so callbacks queued from other threads and
        /// the drain in OnHandleCreated do not race.
        /// </summary>
        private readonly object SyncLock = new object();
        /// <summary>
        /// Collects callbacks queued before the window handle exists. OnHandleCreated swaps it for
        /// null under SyncLock, so it is drained once and stays null afterwards.
        /// </summary>
        private List<Action> PendingActions = new List<Action>();
        private readonly RecordingStore RecordingHistory = RecordingStore.CreateDefault();
        private readonly Dictionary<ExportJob, TranscriptDocument> EntryByDocument = new Dictionary<ExportJob, TranscriptDocument>();
        private Label EmptyHintLabel;
        private Button ClearHistoryButton;
        private Panel HistoryPanel;
        private Label EmptyHistoryLabel;
        private readonly List<Control> HistoryRows = new List<Control>();
        private ExportOptions FileTranscriptionSettings;
        private ExportJob ActiveTarget;
        private ExportJob HoverTarget;
        private Panel BodyPanel;
        private System.Media.SoundPlayer ChimePlayer;
        private MemoryStream AudioBuffer;
        private PendingState WaveformState;
        private PendingState PendingRequest;
        private readonly StringBuilder LogBuilder = new StringBuilder();
        private string LastAppended = string.Empty;
        private bool IsStatusVisible;
        private string SavedPath;
        private PageHostForm ExportSession;
        private string ErrorText;
        private DictationSettingsForm TranscriptSettings;
        private VocabularyEditorForm ScrollHost;
        private Panel FooterPanel;
        private TypingStatistics TypingStats;
        private WageEstimator CountryWage;
        private bool IsClosingAllowed;
        private Label ShortcutLabel;
        private Label LanguageLabel;
        private Label ModelLabel;
        private Label TimestampLabel;
        private ActionButton AppIcon;
        private DateTime LastHotkeyTime;
        private readonly NoteRepository NoteStore = NoteRepository.Open();
        private readonly Dictionary<ExportJob, string> TitleByControl = new Dictionary<ExportJob, string>();
        private Panel ContentPanel;
        private Panel SidebarPanel;
        private Panel ToolbarPanel;
        private Label CounterLabel;
        private Button CopyButton;
        private readonly List<Control> ControlsToLayout = new List<Control>();
        private Panel StatusPanel;
        private Label BadgeLabel;
        private Label NoticeLabel;
        private Button ResetButton;
        private Button ApplyButton;
        private new Button CancelButton;
        private Button OkButton;
        private Button BrowseButton;
        private Button DeleteButton;
        private TextBox SearchBox;
        private Note SelectedNote;
        private WaveInRecorder Microphone;
        private AudioWriter ClipWriter;
        private NoteDraft ClipDraft;
        private string ClipNoteId;
        private DateTime ClipRecordingStarted;
        private System.Windows.Forms.Timer ProgressTimer;
        private TranscriptionRunner ClipTranscriptionRunner;
        private IRecordingSession ClipTranscriptionSession;
        private bool IsReady;
        private string ModelDirectory = string.Empty;
        private Panel LeftPanel;
        private Panel RightPanel;
        private Panel TopPanel;
        private Panel BottomPanel;
        private Label HeadlineLabel;
        private ActionButton StatusGlyph;
        private Panel DividerPanel;
        private GlassPanel ThemeEngine;
        private RoundedPanel IconSet;
        private RoundedPanel HighlightPalette;
        private Panel OverlayPanel;
        private Panel ScrimPanel;
        private ActivePanel TextLayout;
        private Label ProgressLabel;
        private Label SpeedLabel;
        private Label EtaLabel;
        private BusyBar BorderPainter;
        private BusyBar FocusBorder;
        private Label ErrorHintLabel;
        private SegmentedSelector ToggleButtonStyle;
        private FlowLayoutPanel ChipsPanel;
        private ActionButton ChipGlyph;
        private Button ToggleButton;
        private Button SecondaryButton;
        private Button TertiaryButton;
        private AvatarTile ChimeSettings;
        private readonly Dictionary<ButtonRole, IconButton> ButtonsByRole = new Dictionary<ButtonRole, IconButton>();
        private ButtonRole ActiveRole;
        private bool IsLayoutSuspended;
        private readonly List<Control[]> ControlRows = new List<Control[]>();
        private readonly List<Control[]> ControlColumns = new List<Control[]>();
        private Label TooltipLabel;
        private string TranscriptListRevision;
        private readonly List<Action> DeferredActions = new List<Action>();
        private readonly List<Action> DisposeCallbacks = new List<Action>();
        private System.Windows.Forms.Timer ShutdownTimer;
        private bool IsTimerRunning;
        private string DisplayName;
        private string SubtitleText;
        private static LinkLabelLinkClickedEventHandler LinkClickedHandler;
        private static Func<bool> CanCloseCallback;
        private static Converter<LanguageOption, string> TextConverter;

        /// <summary>
        /// Order matters here. Settings are loaded and normalized before the layout and hotkey are
        /// built, the hotkey is built before the timers start, and the listener threads start last,
        /// once every field they might reach is assigned.
        /// </summary>
        public MainForm(EventWaitHandle showRequestHandle, EventWaitHandle closeRequestHandle, bool startHidden)
        {
            this.ShowRequestHandle = showRequestHandle;
            this.CloseRequestHandle = closeRequestHandle;
            this.StartHidden = startHidden;
            // Computed first so the license flag is fixed before any control or setting depends on
            // it.
            this.IsLicensed = WindowLayout.IsVersionSupported(StringTable.GetString13());
            this.Text = StringTable.GetString1642();
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = true;
            this.TopMost = false;
            this.StartPosition = FormStartPosition.Manual;
            this.AutoScaleDimensions = DpiScaling.BaseSize();
            this.AutoScaleMode = AutoScaleMode.Dpi;
            // MinimumSize and MaximumSize are set to the same DefaultWindowSize, so the user
            // cannot resize the window.
            this.Size = DefaultWindowSize;
            this.MinimumSize = DefaultWindowSize;
            this.MaximumSize = DefaultWindowSize;
            this.BackColor = UiTheme.ColorPaper;
            this.Padding = new Padding(8);
            this.Font = new Font(StringTable.GetString86(), 11.5F, FontStyle.Regular, GraphicsUnit.Point);
            // User painting with double buffering lets OnPaint draw the rounded border itself
            // without flicker, and ResizeRedraw repaints the whole surface after a size change.
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

            HeaderPanel = new Panel();
            StatusLabel = new Label();
            LoadProgress = new ProgressBar();
            modeSelector = new SegmentedSelector();
            SensitivitySelector = new SegmentedSelector();
            ServerModeSelector = new SegmentedSelector();
            PremiumCorrectionSelector = new SegmentedSelector();
            AudioRecorder = new IntegrationConnection();
            LanguageBox = new FancyComboBox();
            ShortcutField = new ShortcutBox();
            TitleLabel = CreateHintLabel(string.Empty);
            SubtitleLabel = CreateHintLabel(string.Empty);
            HintLabel = CreateHintLabel(string.Empty);
            DetailLabel = CreateHintLabel(string.Empty);
            ErrorLabel = CreateHintLabel(string.Empty);
            WarningLabel = CreateHintLabel(string.Empty);
            HeaderGlyph = new ActionButton(ConnectionState.Reconnecting);
            CaptionLabel = CreateHintLabel(string.Empty);
            ValueLabel = CreateHintLabel(string.Empty);
            UnitLabel = CreateHintLabel(string.Empty);
            RecordGlyph = CreateIconButton();
            PauseGlyph = CreateIconButton();
            StopGlyph = CreateIconButton();
            CopyGlyph = CreateIconButton();
            SaveGlyph = CreateIconButton();
            OpenGlyph = CreateIconButton();
            ClearGlyph = CreateIconButton();
            ExportGlyph = CreateIconButton();
            MinimizeButton = ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.GetString1643(), StringTable.GetString1644()), UiTheme.ColorLinen);
            MinimizeButton.ForeColor = UiTheme.ColorCharcoal;
            CloseButton = ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.GetString1645(), StringTable.GetString1646()), UiTheme.ColorAccentTint);
            HelpLink = new LinkLabel();
            MinimizeGlyph = new ActionButton(ConnectionState.Disconnected);
            CloseGlyph = new ActionButton(ConnectionState.Connecting);
            MicrophoneButton = new SpeakerButton();
            SilenceTimeoutSpinner = new SpinBox();
            ServerPortSpinner = new NumberSpinner();
            RecordingButton = new RecordButton();
            SettingsButton = ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.GetString1647(), StringTable.GetString1648()), UiTheme.ColorAccent);
            AutoStartCheckBox = new CheckBox();
            TrayMenu = new ContextMenuStrip();
            toolTip = new ToolTip();
            RecordingMenu = new ContextMenuStrip();
            trayIcon = new NotifyIcon();
            ShowItem = new ToolStripMenuItem();
            ExitItem = new ToolStripMenuItem();
            PauseItem = new ToolStripMenuItem();
            LicenseStatusItem = new ToolStripMenuItem();
            SettingsItem = new ToolStripMenuItem();
            HistoryItem = new ToolStripMenuItem();
            AboutItem = new ToolStripMenuItem();
            HelpItem = new ToolStripMenuItem();
            QuitItem = new ToolStripMenuItem();
            AppState = LicenseManager.Current;
            AppState.StateChanged += this.RunDeferredStartup;
            // Captured before AppSettings.Load runs and passed to SetCloudMode, so that call can
            // tell a first run apart from a run with an existing settings file.
            bool settingsExisted = File.Exists(AppDataPaths.HotkeySettingsFile);
            AppSettings = AppSettings.Load(AppDataPaths.HotkeySettingsFile);
            // The language preferences take the saved language code as an argument, so the check
            // just below tests the code the settings actually hold.
            LanguagePreferences = LanguageSettings.Load(AppDataPaths.DictationLanguagePreferencesFile, AppSettings.LanguageCode);
            TextPreferencesLoaded = FlagFile.FileContainsFlag(AppDataPaths.DictationTextPreferencesFile);
            LogMessage(StringTable.GetString1649() + TextPreferencesLoaded);
            // If the saved language is not enabled in the preferences, the settings are replaced
            // by a copy that uses NextLanguage(null) and false.
            if (!LanguagePreferences.IsEnabled(AppSettings.LanguageCode))
            {
                AppSettings = AppSettings.CopyWithLanguage(LanguagePreferences.NextLanguage(null), false);
            }

            // Toggle mode is forced on every start, whatever mode the file held.
            AppSettings = AppSettings.AsToggleMode();
            SpeechSensitivity = SensitivityFile.Load(AppDataPaths.SpeechSensitivityFile);
            SetCloudMode(settingsExisted);
            // Copies the recording-archive flag into a global switch that the rest of the app
            // reads.
            global::App.AudioArchive.Enabled = AppSettings.KeepAudioRecordings;
            // Writes the normalized settings back so the forced language and toggle mode persist.
            // A failure here is only logged, and startup carries on with the in-memory values.
            try
            {
                AppSettings.Save(AppDataPaths.HotkeySettingsFile);
            }
            catch (Exception ex)
            {
                LogMessage(StringTable.GetString1650() + ex.Message);
            }

            HistoryStore = new TranscriptionStore(AppDataPaths.HistoryDatabaseFile);
            FileTranscriptionSettings = ExportOptions.Load(AppDataPaths.FileTranscriptionPreferencesFile);
            // Two legacy paths are removed: the base file and the same path with a suffix taken
            // from the string table.
            string[] legacyFiles = new string[]
            {
                AppDataPaths.LegacyKnownVoicesFile,
                AppDataPaths.LegacyKnownVoicesFile + StringTable.GetString8()
            };
            foreach (string path in legacyFiles)
            {
                // File.Delete does not throw when a file is already missing. IO and access errors
                // are swallowed so a locked or protected file never stops startup, but any other
                // exception still escapes the constructor.
                try
                {
                    File.Delete(path);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // The layout has to exist before the message filter is registered and before IsLoaded
            // is set, because the calls that follow work with the controls it creates.
            InitializeLayout();
            // Adds this form to the application's message filter chain through its IMessageFilter
            // implementation, which is called before messages are dispatched to any window.
            Application.AddMessageFilter(this);
            IsLoaded = true;
            ApplyIndicatorState(RecordButtonState.Idle);
            BuildTrayMenu();
            LoadSavedMicrophone();
            OpenPopup();
            RestoreWindowPosition();
            RescaleForScreen();
            this.LocationChanged += this.OnActionButtonClicked;
            // Load, Shown and LocationChanged are subscribed only after the position has been
            // restored and rescaled, so those adjustments do not run the handlers.
            Load += this.OnAttentionRequested;
            Shown += this.OnDeactivated;
            DefaultProfile = ServerSettings.LoadOrDefault(ServerSettings.SettingsFile, ServerSettings.CreateLicensed());
            CurrentProfile = DefaultProfile.Clone();
            Session = CreateSession(CurrentProfile);
            RefreshFromSettings();
            ResetState();
            // Both flags become true only when the stored mode is RemoteServer. Any other mode
            // sets both to false.
            IsGrouped = IsSorted = global::App.AppSettings.LoadMode() == DictationMode.RemoteServer;
            KeyboardHotkey = new KeyboardShortcutHotkey(AppSettings);
            KeyboardHotkey.ActionRequested += this.PostHotkeyEvent;
            // RegisterShortcut runs before Start. If Start throws, its message replaces the idle
            // status text and construction continues without an active hotkey.
            RegisterShortcut();
            try
            {
                KeyboardHotkey.Start();
                // The log entry records which hook kind Start chose, based on UsingEventHook.
                LogMessage(StringTable.GetString1651() + (KeyboardHotkey.UsingEventHook ? StringTable.GetString1653() : StringTable.GetString1652()));
                ShowStatusMessage(GetIdleStatusText(), null);
            }
            catch (Exception ex)
            {
                ShowStatusMessage(ex.Message, null);
            }

            // Only PollTimer is started here. AutoHideTimer and HealthTimer are set up with an
            // interval and a handler and wait for other code to start them.
            PollTimer = new System.Windows.Forms.Timer();
            PollTimer.Interval = 350;
            PollTimer.Tick += this.OnPollTimerTick;
            PollTimer.Start();
            AutoHideTimer = new System.Windows.Forms.Timer();
            AutoHideTimer.Interval = 900;
            AutoHideTimer.Tick += this.OnRestoreClipboard;
            HealthTimer = new System.Windows.Forms.Timer();
            HealthTimer.Interval = 30000;
            HealthTimer.Tick += this.OnClipboardTimer;
            StartTranscription(false);
            ResetPendingWork();
            UpdateLicenseText();
            RunDeferredAction();
            // The pipe channel is given RunDictationAsync as its callback and is disposed in
            // OnFormClosing.
            PipeServer = new PipeChannel(RunDictationAsync);
            Thread showListener = new Thread(new ThreadStart(this.ListenForShowRequests));
            // Background threads do not keep the process alive, so these listeners end with the
            // process and need no explicit shutdown.
            showListener.IsBackground = true;
            showListener.Name = StringTable.GetString1654();
            showListener.Start();
            Thread closeListener = new Thread(new ThreadStart(this.ListenForCloseRequests));
            closeListener.IsBackground = true;
            closeListener.Name = StringTable.GetString1655();
            closeListener.Start();
        }

        /// <summary>
        /// Returning true means that showing the window does not take focus away from whatever
        /// window is currently active.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The first request to show while StartHidden is set clears the flag, creates the handle
        /// so that OnHandleCreated runs and drains queued callbacks, and then keeps the window
        /// hidden. For example, the initial show from the message loop leaves it invisible, and a
        /// later Show() makes it visible normally.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (value && StartHidden)
            {
                this.StartHidden = false;
                if (!IsHandleCreated)
                {
                    CreateHandle();
                }
                base.SetVisibleCore(false);
            }
            else
            {
                base.SetVisibleCore(value);
            }
        }

        /// <summary>
        /// Returns the base parameters unchanged. No window styles are added here.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                return base.CreateParams;
            }
        }

        /// <summary>
        /// Takes the queued list and replaces it with null under the lock. A second handle creation
        /// therefore finds null and returns, so each callback is posted at most once.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            List<Action> actions;
            lock (this.SyncLock)
            {
                actions = this.PendingActions;
                PendingActions = null;
            }
            if (actions == null)
            {
                return;
            }
            foreach (Action callback in actions)
            {
                // Each callback gets its own DispatchClosure, so every posted delegate holds its
                // own callback rather than the shared loop variable.
                DispatchClosure closure = new DispatchClosure();
                closure.Owner = this;
                closure.Callback = callback;
                try
                {
                    // BeginInvoke queues the callback on the UI thread and returns at once, so the
                    // callbacks run after this method, in list order. If posting one throws
                    // InvalidOperationException, that callback is skipped and the rest are still
                    // posted.
                    BeginInvoke(new Action(closure.Run));
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // A width or height of 1 or less is skipped, which avoids building a region from a
            // degenerate rectangle while the window is minimized or still being set up.
            if (Width <= 1 || Height <= 1)
            {
                return;
            }
            using (GraphicsPath graphicsPath = new GraphicsPath())
            {
                int radius = 12;
                using (GraphicsPath roundedPath = UiTheme.CreateRoundedPath(new Rectangle(0, 0, Width, Height), radius))
                {
                    graphicsPath.AddPath(roundedPath, false);
                }

                // The old region is kept until the new one is assigned and only then disposed, so
                // the form is never left holding a disposed region.
                Region region = Region;
                Region = new Region(graphicsPath);
                region?.Dispose();
            }
            QueueRedraw();
        }

        /// <summary>
        /// Draws a one-pixel border just inside the rounded region set in OnSizeChanged. A 300×200
        /// window gets the rectangle (1,1,297,197) with radius 11, so the inset stroke stays within
        /// the clipped shape. Math.Max keeps every size at least 1 for tiny windows.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            UiTheme.ApplyHighQualityRendering(e.Graphics);
            int radius = 12;
            using (GraphicsPath path = UiTheme.CreateRoundedPath(new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3)), Math.Max(1, radius - 1)))
            {
                using (Pen pen = new Pen(UiTheme.ColorTaupe))
                {
                    pen.Alignment = PenAlignment.Inset;
                    e.Graphics.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// Teardown order: the window position, last edit and transcription are saved first, then
        /// timers and pending work stop, then sessions, hotkeys and audio objects are disposed,
        /// then the clipboard is restored. The tray and menus go last, and base.OnFormClosing is
        /// called at the end.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close from the title bar, Alt+F4 or code is cancelled and turned into hiding to
            // the tray. Only IsClosing, a Windows shutdown or Task Manager lets the close go
            // ahead.
            if (!IsClosing && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.TaskManagerClosing)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            SaveWindowPosition();
            ApplyLastEdit(false);
            PersistTranscription(StringTable.GetString1656(), StringTable.GetString1657());
            // The elapsed counter is reset before the poll timer stops, so its tick cannot act on
            // a stale value during teardown.
            ElapsedTicks = 0L;
            PollTimer.Stop();
            PollTimer.Dispose();
            if (ExportSession != null && !ExportSession.IsDisposed)
            {
                ExportSession.ForceClose();
                ExportSession.Dispose();
            }
            // The field is copied to a local before use. Cancel throws ObjectDisposedException
            // once the source is disposed, and that case is ignored.
            CancellationTokenSource cancellation = TranscriptionCancellation;
            if (cancellation != null)
            {
                try
                {
                    cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
            CancelPendingOperations();
            // The pipe channel is disposed after pending operations are cancelled, so no new
            // dictation request can arrive through it during the rest of teardown.
            PipeServer.Dispose();
            if (FileTranscriptionRunner != null)
            {
                FileTranscriptionRunner.Cancel();
            }
            if (PlaybackCancellation != null)
            {
                PlaybackCancellation.Cancel();
            }
            DisposeActiveSession();
            BackgroundWorker.Stop();
            BackgroundWorker.Dispose();
            KeyboardHotkey.Dispose();
            if (PendingHotkey != null)
            {
                PendingHotkey.Dispose();
            }
            if (AudioEngine != null)
            {
                AudioEngine.Dispose();
            }
            if (Session != null)
            {
                Session.Dispose();
            }
            AudioRecorder.Dispose();
            // The field is cleared before the dialog is closed, so any handler that runs during
            // Close sees no active dialog.
            AuthorizationDialog dialog = ActiveWindow;
            ActiveWindow = null;
            if (dialog != null && !dialog.IsDisposed)
            {
                dialog.Close();
                dialog.Dispose();
            }
            // RestoreClipboard runs before AutoHideTimer is stopped, and ClearClipboardIfUnchanged
            // runs after it, so the timer's handler cannot restore the clipboard a second time.
            RestoreClipboard();
            AutoHideTimer.Stop();
            AutoHideTimer.Dispose();
            ClearClipboardIfUnchanged();
            HealthTimer.Dispose();
            TrayMenu.Dispose();
            toolTip.Dispose();
            // Hiding the tray icon before disposing it removes it from the notification area at
            // once.
            trayIcon.Visible = false;
            trayIcon.Dispose();
            if (TrayIconImage != null)
            {
                TrayIconImage.Dispose();
                TrayIconImage = null;
            }
            RecordingMenu.Dispose();
            ProgressTracker.Dispose();
            base.OnFormClosing(e);
        }
    }
}
