/*
 * Sets up the main diagnostics window and decides, per brand, how a forwarding backend treats each
 * diagnostic function. The constructor builds a fixed-size UI, reads saved settings, loads brand,
 * language, device and catalogue data, sets up three UI timers and registers shutdown work. The
 * forwarding path runs in a fixed order: InitializeBackendForwardProvider stores one provider in
 * two fields, ResolveBackendForwardSourceKeys reads the current vehicle, definition and catalogue
 * ECU, ClassifyBackendForwardDecision asks the provider, LogRuntimeBackendForwardDecision records
 * the result, and ArmBackendForwardOnlyConnection acts on it. If the provider failed to load,
 * every decision is null and connections arm in observe-only form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Command value handed to the WinHelp import below as its uCommand argument.
        /// </summary>
        private const uint HELP_CONTEXT = 0x0001;
        private const string AppTitle = "SelsaNex Mercedes SDx J2534 DEMO";
        private const bool JalvalixDemoReadFaultsOnly = true;
        private const string SupportEmail = "support@diagvendor.example";
        /// <summary>
        /// SetLastError lets a failed call be inspected afterwards through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool WinHelp(IntPtr hWnd, string lpHelpFile, uint uCommand, UIntPtr dwData);
        /// <summary>
        /// These three paths are not stored; each read asks BrandContext again, so they always
        /// match whatever it returns at that moment.
        /// </summary>
        private string _settingsDir { get { return BrandContext.BrandSettingsDir(); } }
        private string _settingsPath { get { return BrandContext.BrandSettingsPath(); } }
        private string _legacySettingsPath { get { return BrandContext.BrandLegacySettingsPath(); } }
        /// <summary>
        /// Holds the same instance as _backendForward after a successful load. Classification falls
        /// back to this interface's three-argument Classify only when the orchestrator field is
        /// null.
        /// </summary>
        private IBackendForwardProvider _sourceBackendForward;
        private BackendForwardOrchestrator _backendForward;
        private WorkshopFaultFindingIndex _workshopFaultFindingIndex;
        private bool _workshopFaultFindingIndexLoaded;
        private string _dataDir;
        private string _currentDefinitionPath;
        private EcuDefinition _currentDefinition;
        private EcuCatalogItem _currentCatalogEcu;
        private VehicleItem _currentVehicle;
        private const string AllObd2VehicleId = "__ALL_OBD2_SCAN__";
        private const string AllObd2EcuId = "__ALL_OBD2_ECUS__";
        private const string AllPinEcuId = "__ALL_PIN_ECUS__";
        private bool _loadingDevices;
        private bool _loadingSelections;
        private bool _catalogueUnlocked;
        private bool _developerModeRuntime;
        private bool _updatingDeveloperModeSwitch;
        private bool _preserveConnectionDuringCatalogueSelection;
        private ComboBox _deviceCombo;
        private Label _nativeProviderStatusLabel;
        private Button _nativeProviderStatusButton;
        private Button _nativeReplayImportButton;
        private DataGridView _nativeProviderGrid;
        private NativeProviderDetectionResult _nativeProviderLastResult;
        private const string CommunicationModeJ2534 = "J2534 PassThru";
        private const string CommunicationModeNativeProvider = "Installed Native Provider / Original Backend";
        private const string CommunicationModeSimulation = "Simulation";
        private const string NativeProfileAmdsMcs1 = "AMDS / MCS1";
        private const string NativeProfileSdcSd2 = "SDC / SD2 (COM)";
        private const string NativeProfileSd3Sdx = "SD3 / SDx (USB)";
        private const string NativeProfileLeoDigitool = "LEO DigiTool";
        private CheckBox _liveRecordSwitch;
        private CheckBox _developerModeSwitch;
        private Button _saveLiveRecordingButton;
        private Button _playLiveRecordingButton;
        private bool _captureLogsEnabled;
        private bool _simulationMode;
        private ComboBox _brandCombo; private ComboBox _sourceGroupCombo;
        private ComboBox _modelCombo;
        private PictureBox _headerLogo;
        private Panel _headerLogoHost;
        private bool _switchingBrand;
        private ComboBox _ecuCombo;
        private TextBox _vinTextBox;
        private Label _vinLabel;
        private bool _updatingVinTextBox;
        private ComboBox _isoRouteCombo;
        private Label _isoRouteLabel;
        private bool _updatingIsoRouteSelector;
        private string _activeIsoRouteId;
        private string _activeIsoRouteDisplay;
        private string _activeIsoRouteInitBytes;
        private TextBox _statusBox;
        private TextBox _rawLog;
        private Button _saveRawLogButton;
        private Button _clearLogButton;
        private ProgressBar _modeSwitchProgress;
        private StartupSplash _busySplash;
        private bool _modeSwitchBusyOwner;
        private string _savedRawLogPath;
        private string _autoRawLogPath;
        private bool _autoRawLogArchiving;
        private bool _vinDetectAttempted;
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes, multiplied in long arithmetic.
        /// </summary>
        private const long AutoRawLogArchiveThresholdBytes = 10L * 1024L * 1024L;
        private bool _rawLogSaved;
        private bool _demoStartupReportQueued;
        private Label _redDot;
        private Label _yellowDot;
        private Label _greenDot;
        private Label _actionDot;
        private Label _actionLabel;
        private bool _actionBlinkOn;
        private int _actionBlinkTicks;
        private bool _trafficPulseOn;
        private bool _trafficIndicatorActive;
        private Label _safeMode;
        private ComboBox _languageCombo;
        private Button _simulationFaultsButton;
        private bool _simulationFaultsLoadedIntoMainDiagnostics;
        private Label _titleLabel;
        private GroupBox _j2534Panel;
        private GroupBox _modelPanel;
        private GroupBox _ecuPanel;
        private GroupBox _connectionPanel;
        private GroupBox _sessionPanel;
        private TabControl _middleTabs;
        private TabControl _tabs;
        private Panel _middleContentPanel;
        private Button _viewFaultsButton;
        private Button _viewParamsButton;
        private Button _viewActuatorsButton;
        private Button _viewCyclesButton;
        private Button _viewProgrammingButton;
        private Button _swFinderButton;
        private Button _viewProcedureButton;
        private DataGridView _faultResultsGrid;
        private DataGridView _infoGrid;
        private DataGridView _paramGrid;
        private DataGridView _actuatorGrid;
        private DataGridView _cycleGrid;
        private DataGridView _programmingGrid;
        private DataGridView _procedureGrid;
        private GroupBox _actuatorsGroupBox;
        private GroupBox _cyclesGroupBox;
        private GroupBox _ecuProceduresGroupBox;
        private GroupBox _procedureGuideGroupBox;
        private Panel _procedurePanel;
        private Label _procedureGuideTitleLabel;
        private Label _procedureGuideContextLabel;
        private TextBox _procedureWarningTextBox;
        private DataGridView _procedureStepsGrid;
        private Button _procedureBackButton;
        private Button _procedureNextButton;
        private Button _procedureRunStepButton;
        private Button _procedureFinishButton;
        private Button _procedureCancelButton;
        private TextBox _procedureGuideTextBox;
        private Button _procedureContinueButton;
        private GuidedProcedureUiRow _selectedGuidedProcedure;
        private List<string> _activeProcedureSteps = new List<string>();
        /// <summary>
        /// A set, so marking the same step index complete twice still counts it once.
        /// </summary>
        private readonly HashSet<int> _completedProcedureStepIndexes = new HashSet<int>();
        private string _selectedProcedureRestorePath = string.Empty;
        private int _activeProcedureStepIndex;
        private bool _activeProcedureWarningAccepted;
        private bool _activeProcedureLastStepExecuted;
        private bool _restrictedWorkshopUnlockedForSession;
        private string _restrictedWorkshopUnlockedFunction = string.Empty;
        private string _restrictedWorkshopUnlockedModelEcuScope = string.Empty;
        private string _restrictedWorkshopLastChallenge = string.Empty;
        /// <summary>
        /// DateTime.MinValue is earlier than any real UTC time, so an expiry comparison against the
        /// current time treats it as already passed.
        /// </summary>
        private DateTime _restrictedWorkshopUnlockExpiresUtc = DateTime.MinValue;
        private const int RestrictedWorkshopUnlockHours = 24;
        private bool _vipSdxWorkshopUnlocked;
        private string _vipSdxUnlockPath = string.Empty;
        private Panel _workshopPanel;
        private Button _workshopActuatorsNav;
        private Button _workshopCyclesNav;
        private Button _workshopGuidedNav;
        private Button _workshopActionsNav;
        private GroupBox _quickActionsGroup;
        private string _lastFunctionDiscoverySummary = string.Empty;
        private Label _guidedProcedureTitleLabel;
        private Label _guidedProcedureStepLabel;
        private TextBox _guidedProcedureTextBox;
        private Label _faultStatusLabel;
        private Button _checkVciButton;
        private Button _liveButton;
        private Button _readFaultsButton;
        private Button _clearFaultsButton;
        private Button _printButton;
        private Button _connectEcuButton;
        private Button _readParamsButton;
        private PrintDocument _printDocument;
        private Button _saveReportButton;
        private Button _aiControlButton;
        private Button _openHelpButton;
        private FaultDef _selectedFaultHelp;
        private string _sessionLogPath;
        private bool _ecuConnected;
        private bool _vciConnected;
        private JalvalixFlashFileValidationResult _lastFlashValidation;
        private JalvalixSwFinderResult _lastSwFinderSelection;
        private string _lastFunctionClickKey;
        private Process _wsdc32BridgeProcess;
        private bool _wsdc32BridgeConnected;
        private bool _wsdc32SimulateMode;
        private string _wsdc32PendingResultFunctionName;
        private bool _wsdc32PendingResultCycle;
        private string _wsdc32LastSimulationTx;
        private const string ProcedureReferenceValuesCommentPrefix = "ECU_VALUES=";
        /// <summary>
        /// Raising MaxJsonLength to int.MaxValue removes the serializer's default limit of
        /// 2,097,152 characters, which large definition files would otherwise exceed.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// WinForms timers raise Tick on the UI thread, so their handlers can touch controls
        /// directly without Invoke.
        /// </summary>
        private readonly System.Windows.Forms.Timer _liveTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer _actionBlinkTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer _trafficPulseTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Keys are compared ignoring case, so "ABC" and "abc" name the same definition entry, and
        /// adding both throws.
        /// </summary>
        private readonly Dictionary<string, EcuDefIndexItem> _defByKey = new Dictionary<string, EcuDefIndexItem>(StringComparer.OrdinalIgnoreCase);
        private readonly List<EcuDefIndexItem> _definitions = new List<EcuDefIndexItem>();
        private readonly List<VehicleItem> _vehicles = new List<VehicleItem>();
        private readonly List<SafeFunctionCatalogueEntry> _safeFunctionCatalogue = new List<SafeFunctionCatalogueEntry>();
        private readonly Dictionary<string, string> _ecuDisplayNameCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the row object itself, so an entry matches only the exact row instance it was
        /// stored for.
        /// </summary>
        private readonly Dictionary<DataGridViewRow, Tuple<VehicleItem, EcuCatalogItem, string>> _allObd2RowTargets = new Dictionary<DataGridViewRow, Tuple<VehicleItem, EcuCatalogItem, string>>();
        private readonly HashSet<string> _allObd2DetectedTargetKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private DateTime _liveStart = DateTime.Now;
        private readonly DateTime _appStartTime = DateTime.Now;
        /// <summary>
        /// Resolved against the executable's folder, not the current working directory, so a
        /// shortcut with another start folder still finds the same file.
        /// </summary>
        private readonly string _installSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini");
        private readonly List<LiveRecordPoint> _liveRecordingPoints = new List<LiveRecordPoint>();
        private readonly Dictionary<string, double> _liveRecordMin = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> _liveRecordMax = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private DateTime _liveRecordingStart = DateTime.MinValue;
        private string _detectedVin = string.Empty;
        private DateTime _trafficVisibleUntil = DateTime.MinValue;
        private string _trafficIndicatorText = string.Empty;
        private readonly JalvalixFlashDownloadTracker _flashDownloadTracker = new JalvalixFlashDownloadTracker();
        private string _verifiedFlashFilePath = string.Empty;
        private DateTime _lastFunctionClickTime = DateTime.MinValue;
        private readonly Dictionary<string, Dictionary<string, string>> _functionLanguageCache = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private string _currentMiddleView = "faults";
        private readonly List<ExecutedReportEvent> _executedReportEvents = new List<ExecutedReportEvent>();
        private readonly List<Button> _quickActionButtons = new List<Button>();
        private readonly Dictionary<string, string> _normalizedDefinitionJsonCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private int _logThrottle;
        private bool _darkModeEnabled;
        private static bool _darkModeActive;
        private bool _darkModeSourceLogged;

        /// <summary>
        /// The order of steps matters. Developer and dark-mode settings are read before BuildUi
        /// creates the controls. Brand selection comes before InitializeBackendForwardProvider,
        /// which reads the current brand. The timers are configured here but not started. The demo
        /// mode and dark mode are applied again after data loading and selection clearing, so
        /// theirs are the last settings applied.
        /// </summary>
        public MainForm()
        {
            Text = AppTitle;
            BrandContext.TryApplyFormIcon(this);
            Width = 1560; Height = 1000;
            MinimumSize = new Size(1500, 940);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9);
            BackColor = Color.FromArgb(248,248,248);
			// All controls use a fixed 1560px layout; disable WinForms auto-scale
			// so switching Windows/RDP display scaling cannot resize/crop the panels.
			AutoScaleMode = AutoScaleMode.None;
			// Log capture always starts switched off, whatever was used in the previous run.
			_captureLogsEnabled = false;
			_developerModeRuntime = ReadDeveloperModeSetting();
			// The chained assignment gives the instance flag and the static flag the same value.
			_darkModeEnabled = _darkModeActive = ReadDarkModeSetting();
            BuildUi();
            ApplyReadFaultOnlyDemoMode();
            EnableGridDoubleBuffering(this);
			ApplyDarkModeFromSettings();
			InitializeBrandSelection();
            InitializeBackendForwardProvider();
            LoadSavedLanguage();
            RescanDevices();
            // 1000 ms gives one live-value refresh per second.
            _liveTimer.Interval = 1000;
            _liveTimer.Tick += delegate { UpdateLiveValues(); };
            // 250 ms gives four blink ticks per second.
            _actionBlinkTimer.Interval = 250;
            _actionBlinkTimer.Tick += delegate { TickActionBlink(); };
            // 160 ms gives about six traffic pulse ticks per second.
            _trafficPulseTimer.Interval = 160;
            _trafficPulseTimer.Tick += delegate { TickTrafficPulse(); };
            // The diagnostic mode is switched off and the catalogue is reset before LoadData, so
            // data loads into a disconnected state; the model and ECU selection is then cleared.
            ApplyDiagnosticMode(false);
            ResetCatalogueUntilEcuConnected("startup");
            LoadData();
            ClearModelEcuSelection("startup");
			ApplyReadFaultOnlyDemoMode();
			ApplyDarkModeFromSettings();
            // An anonymous delegate, so it cannot be removed later. On close it disconnects first,
            // then saves settings, then cleans up the session log.
            FormClosing += delegate { DisconnectBeforeExit(); SaveSettings(); CleanupSessionLogOnExit(); };
            // When all brands are selected, a fixed label is logged instead of the current brand's
            // display name.
            AppendLog("SelsaNex Mercedes SDx J2534 DEMO | Brand: " + (BrandContext.AllBrandsSelected ? "K-SDx" : BrandContext.Current.DisplayName));
            AppendLog(Backend.Version());
            QueueAnonymousDemoOnlineReport();
            // Logged only when a license is loaded; the full-access suffix is added only when
            // IsProLicense returns true.
            if (LicenseManager.CurrentLicense != null) AppendLog("License: " + LicenseManager.CurrentLicense.customer + " / " + LicenseManager.CurrentLicense.licenseId + (IsProLicense() ? " / PRO Full Access" : ""));
        }

        /// <summary>
        /// Builds the orchestrator from the current brand key and that brand's data root, and
        /// stores the same object in both forward fields. Any exception sets both fields to null
        /// and logs only the message, so a failed load never stops the constructor. Afterwards the
        /// classify and log methods return null, and connections arm in observe-only form.
        /// </summary>
        private void InitializeBackendForwardProvider()
        {
            try
            {
                string brandRoot = BrandContext.GetBrandDataRoot();
                _backendForward = new BackendForwardOrchestrator(BrandContext.Current.Key, brandRoot);
                _sourceBackendForward = _backendForward;
                AppendLog("SDx loaded for " + BrandContext.Current.DisplayName + ".");
            }
            catch (Exception ex)
            {
                _backendForward = null;
                _sourceBackendForward = null;
                AppendLog("SDx provider not loaded: " + ex.Message);
            }
        }

        /// <summary>
        /// Joins five definition fields with '|' and upper-cases the result, because
        /// String.Contains compares ordinally and case-sensitively. No keyword contains '|', so a
        /// match cannot span two fields. Example: family "uds", transport "can", protocolId
        /// "iso15765", empty folder, status "not_mapped" gives "UDS|CAN|ISO15765||NOT_MAPPED",
        /// which matches for every brand. A null definition gives "||||", which matches nothing, so
        /// the result is false.
        /// </summary>
        private bool IsBackendForwardOrNotMappedForwardOnlyDefinition()
        {
            try
            {
                string family = _currentDefinition != null && _currentDefinition.protocol != null ? (_currentDefinition.protocol.family ?? string.Empty) : string.Empty;
                string transport = _currentDefinition != null && _currentDefinition.j2534 != null ? (_currentDefinition.j2534.transport ?? string.Empty) : string.Empty;
                string protocolId = _currentDefinition != null && _currentDefinition.j2534 != null ? (_currentDefinition.j2534.protocolId ?? string.Empty) : string.Empty;
                string folder = _currentDefinition != null && _currentDefinition.sourceMap != null ? (_currentDefinition.sourceMap.folder ?? string.Empty) : string.Empty;
                string mappingStatus = _currentDefinition != null ? (_currentDefinition.mappingStatus ?? string.Empty) : string.Empty;
                string marker = (family + "|" + transport + "|" + protocolId + "|" + folder + "|" + mappingStatus).ToUpperInvariant();
                // With no current brand, the fallback key is used. That key has no branch of its
                // own, so only the generic markers on the last return apply.
                string brandKey = BrandContext.Current != null ? BrandContext.Current.Key : "ferrari";
                // Three brand keys, compared ignoring case, each test their own marker list. Every
                // other key, including the fallback, tests only the four generic markers below.
                if (string.Equals(brandKey, "maserati", StringComparison.OrdinalIgnoreCase))
                    return marker.Contains("NOT_MAPPED") || marker.Contains("BLOCKED") || marker.Contains("BACKEND_FORWARD") || marker.Contains("SOURCE RAW") || marker.Contains("VEHICLE_COMMUNICATION") || marker.Contains("VEHICLE-COMMUNICATION") || marker.Contains("BACKEND SOURCE_BACKEND_FORWARD") || marker.Contains("BACKEND SOURCERAWSOURCE");
                if (string.Equals(brandKey, "lamborghini", StringComparison.OrdinalIgnoreCase))
                    return marker.Contains("NOT_MAPPED") || marker.Contains("BLOCKED") || marker.Contains("LEO_BACKEND_FORWARD") || marker.Contains("LEO RAW") || marker.Contains("VEHICLE_COMMUNICATION");
                if (string.Equals(brandKey, "astonmartin", StringComparison.OrdinalIgnoreCase))
                    return marker.Contains("NOT_MAPPED") || marker.Contains("BLOCKED") || marker.Contains("AMDS_BACKEND_FORWARD") || marker.Contains("AMDSRAWSOURCE") || marker.Contains("803DIAG") || marker.Contains("LEO_BACKEND_FORWARD") || marker.Contains("LEO RAW");
                return marker.Contains("NOT_MAPPED") || marker.Contains("BLOCKED") || marker.Contains("BACKEND_FORWARD") || marker.Contains("SOURCE RAW");
            }
            catch { return false; }
        }

        /// <summary>
        /// Resolves the model and ECU stem the forwarding backend expects. Both outputs are emptied
        /// first, so every return path leaves them set. The model uses the brand's own vehicle
        /// field when it is non-blank; otherwise it uses the current vehicle name, then the
        /// definition's vehicle. The stem uses the brand's own stem field, then the source map's
        /// brand raw stem, then the generic rawStem. Only the first of these is checked for blank
        /// text: the ?? fallbacks skip null alone, so a whitespace raw stem is kept as it is.
        /// </summary>
        private void ResolveBackendForwardSourceKeys(out string sourceModel, out string sourceEcuStem)
        {
            sourceModel = string.Empty; sourceEcuStem = string.Empty;
            string vehicle = _currentVehicle != null ? _currentVehicle.name : (_currentDefinition != null ? _currentDefinition.vehicle : string.Empty);
            string brandKey = BrandContext.Current != null ? BrandContext.Current.Key : "ferrari";
            if (string.Equals(brandKey, "maserati", StringComparison.OrdinalIgnoreCase))
            {
                sourceModel = _currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.backendVehicle) ? _currentDefinition.backendVehicle : vehicle;
                sourceEcuStem = _currentDefinition != null ? (_currentDefinition.sourceEcuStem ?? string.Empty) : string.Empty;
                if (string.IsNullOrWhiteSpace(sourceEcuStem) && _currentDefinition != null && _currentDefinition.sourceMap != null) sourceEcuStem = _currentDefinition.sourceMap.backendRawStem ?? _currentDefinition.sourceMap.rawStem ?? string.Empty;
                return;
            }
            if (string.Equals(brandKey, "lamborghini", StringComparison.OrdinalIgnoreCase))
            {
                sourceModel = _currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.leoVehicle) ? _currentDefinition.leoVehicle : vehicle;
                sourceEcuStem = _currentDefinition != null ? (_currentDefinition.leoEcuStem ?? string.Empty) : string.Empty;
                if (string.IsNullOrWhiteSpace(sourceEcuStem) && _currentDefinition != null && _currentDefinition.sourceMap != null) sourceEcuStem = _currentDefinition.sourceMap.leoRawStem ?? _currentDefinition.sourceMap.rawStem ?? string.Empty;
                return;
            }
            // For this brand the mapping status picks between two field sets. If it contains
            // either marker, ignoring case, a third vehicle and stem set is used, with the vehicle
            // falling back through two fields. Example: status "x_803diag" takes the first branch.
            if (string.Equals(brandKey, "astonmartin", StringComparison.OrdinalIgnoreCase))
            {
                string mappingStatus = _currentDefinition != null ? (_currentDefinition.mappingStatus ?? string.Empty) : string.Empty;
                if (mappingStatus.IndexOf("AMDS", StringComparison.OrdinalIgnoreCase) >= 0 || mappingStatus.IndexOf("803DIAG", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sourceModel = _currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.amdsVehicle) ? _currentDefinition.amdsVehicle : (_currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.leoVehicle) ? _currentDefinition.leoVehicle : vehicle);
                    sourceEcuStem = _currentDefinition != null ? (_currentDefinition.amdsEcuStem ?? string.Empty) : string.Empty;
                    if (string.IsNullOrWhiteSpace(sourceEcuStem) && _currentDefinition != null && _currentDefinition.sourceMap != null) sourceEcuStem = _currentDefinition.sourceMap.amdsRawStem ?? _currentDefinition.sourceMap.rawStem ?? string.Empty;
                }
                else
                {
                    sourceModel = _currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.leoVehicle) ? _currentDefinition.leoVehicle : vehicle;
                    sourceEcuStem = _currentDefinition != null ? (_currentDefinition.leoEcuStem ?? string.Empty) : string.Empty;
                    if (string.IsNullOrWhiteSpace(sourceEcuStem) && _currentDefinition != null && _currentDefinition.sourceMap != null) sourceEcuStem = _currentDefinition.sourceMap.leoRawStem ?? _currentDefinition.sourceMap.rawStem ?? string.Empty;
                }
                return;
            }
            // Any brand without its own branch uses the generic source vehicle and stem fields, in
            // the same fallback order.
            sourceModel = _currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.sourceVehicle) ? _currentDefinition.sourceVehicle : vehicle;
            sourceEcuStem = _currentDefinition != null ? (_currentDefinition.sourceEcuStem ?? string.Empty) : string.Empty;
            if (string.IsNullOrWhiteSpace(sourceEcuStem) && _currentDefinition != null && _currentDefinition.sourceMap != null) sourceEcuStem = _currentDefinition.sourceMap.sourceRawStem ?? _currentDefinition.sourceMap.rawStem ?? string.Empty;
        }

        /// <summary>
        /// Returns null when no provider loaded. A blank function name becomes "Connect ECU". The
        /// ECU label prefers the catalogue ECU's display name over the definition's ECU. The
        /// orchestrator receives the full context, with the current vehicle passed as both the
        /// displayed and the mapped model. Only when the orchestrator is absent does the interface
        /// receive just the model, stem and function.
        /// </summary>
        private BackendForwardDecision ClassifyBackendForwardDecision(string functionName)
        {
            if (_backendForward == null && _sourceBackendForward == null) return null;
            string vehicle = _currentVehicle != null ? _currentVehicle.name : (_currentDefinition != null ? _currentDefinition.vehicle : string.Empty);
            string sourceModel; string sourceEcuStem;
            ResolveBackendForwardSourceKeys(out sourceModel, out sourceEcuStem);
            string sdxEcu = _currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : (_currentDefinition != null ? _currentDefinition.ecu : string.Empty);
            string function = string.IsNullOrWhiteSpace(functionName) ? "Connect ECU" : functionName;
            if (_backendForward != null)
                return _backendForward.Classify(new BackendForwardContext
                {
                    Brand = BrandContext.Current.BackendForwardBrandName,
                    SdxModel = vehicle,
                    MappedSdxModel = vehicle,
                    SourceModel = sourceModel,
                    SourceEcuStem = sourceEcuStem,
                    SdxEcu = sdxEcu,
                    FunctionName = function
                });
            return _sourceBackendForward.Classify(sourceModel, sourceEcuStem, function);
        }

        /// <summary>
        /// Classifies, then logs one line of key=value pairs. The inputs are worked out again here
        /// rather than taken from the call, so they match the classifier's only while the current
        /// selection stays the same. A null decision logs "none" with all three permission flags as
        /// 0. A blank reason adds no NOTE line. Example: real TX and RX allowed, function TX not
        /// allowed gives "REAL_TX=1 FUNCTION_TX=0 RX=1".
        /// </summary>
        private BackendForwardDecision LogRuntimeBackendForwardDecision(string functionName)
        {
            if (_backendForward == null && _sourceBackendForward == null) return null;
            BackendForwardDecision decision = ClassifyBackendForwardDecision(functionName);
            string realTx = decision != null && decision.RealTxAllowed ? "1" : "0";
            string functionTx = decision != null && decision.FunctionTxAllowed ? "1" : "0";
            string rx = decision != null && decision.RxAllowed ? "1" : "0";
            string sourceModel; string sourceEcuStem; ResolveBackendForwardSourceKeys(out sourceModel, out sourceEcuStem);
            string vehicle = _currentVehicle != null ? _currentVehicle.name : (_currentDefinition != null ? _currentDefinition.vehicle : string.Empty);
            string sdxEcu = _currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : (_currentDefinition != null ? _currentDefinition.ecu : string.Empty);
            string function = string.IsNullOrWhiteSpace(functionName) ? "Connect ECU" : functionName;
            AppendLog("SDX_FORWARD CLASSIFICATION=" + (decision != null ? decision.Classification : "none") + " MODEL=" + CleanText(sourceModel) + " SDX_MODEL=" + CleanText(vehicle) + " ECU=" + CleanText(sourceEcuStem) + " SDX_ECU=" + CleanText(sdxEcu) + " FUNCTION=" + CleanText(function) + " REAL_TX=" + realTx + " FUNCTION_TX=" + functionTx + " RX=" + rx + " UI_STATE=" + CleanText(decision != null ? decision.UiStateLabel : string.Empty));
            if (decision != null && !string.IsNullOrWhiteSpace(decision.Reason)) AppendLog("SDX_FORWARD NOTE=" + decision.Reason);
            return decision;
        }

        /// <summary>
        /// The reason text is used as the function name, so a blank reason is classified as
        /// "Connect ECU". The route is captured before classification and the info rows. The ECU
        /// counts as connected whatever the decision; the VCI counts as connected only when a real
        /// J2534 device is selected for the bridge. Only RealTxAllowed picks the
        /// direct-communication texts and unlock tag; a null decision always takes the observe-only
        /// path. VIN detection runs last, after the connection flags and lights are set.
        /// </summary>
        private void ArmBackendForwardOnlyConnection(string reason)
        {
            CaptureActiveIsoRouteFromSelection();
            BackendForwardDecision decision = LogRuntimeBackendForwardDecision(reason);
            _vciConnected = HasRealJ2534SelectedForBridge();
            _ecuConnected = true;
            UpdateConnectionLights();
            ApplyLanguage();
            AddInfoRow("connection", decision != null && decision.RealTxAllowed ? "SDx — direct vehicle communication active" : "SDx — capture/map; native J2534 write path from SDx data layer not used");
            AddInfoRow("sdx_forward", decision != null && !string.IsNullOrWhiteSpace(decision.UiStateLabel) ? "State: " + decision.UiStateLabel : "Waiting for vehicle communication backend traffic; SDx labels communication evidence");
            // Added after the connection and state rows; the next call then moves the current
            // connection rows back to the top of the grid.
            AddIsoSessionInfoRow(_currentCatalogEcu);
            EnsureCurrentConnectionInfoRowsOnTop();
            UnlockCatalogueAfterEcuConnect(decision != null && decision.RealTxAllowed ? "source-live-forward-direct-txrx" : "source-live-forward-observe-only");
            SetStatus(decision != null && decision.RealTxAllowed ? "SDx direct vehicle communication active. SDx runtime is command author and records communication." : "SDx armed. Use the SDx backend as command author.");
            TryDetectVinFromConnectedEcu();
        }
    }
}
