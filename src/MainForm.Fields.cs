/*
 * The form's shared state: palette colours, the theme names, timers, the controls that several
 * parts of the window reach, the connection snapshot and its filter, sort and grouping choices,
 * the state colours, update preferences and the diagnostics controls.
 */
using System.Collections.Concurrent;
using System.Text;

namespace TCPViewerPro;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The three theme names are both the items of the Settings theme list and the names passed to
    /// PaletteFor; activeTheme always holds one of them.
    /// </summary>
    private const string GreenTheme = "Matrix Green";
    private const string BlueTheme = "Ocean Blue";
    private const string DarkTheme = "Graphite Dark";

    // The form is painted with the green palette until LoadThemeSettings picks the saved one.
    private string activeTheme = GreenTheme;
    /// <summary>
    /// Each colour field calls PaletteFor again. The page builders read these six fields at the
    /// moment they create a control, so a control takes the palette that is current when it is
    /// built.
    /// </summary>
    private Color bg = PaletteFor(GreenTheme).Background;
    private Color panel = PaletteFor(GreenTheme).Panel;
    private Color raisedPanel = PaletteFor(GreenTheme).Raised;
    private Color accent = PaletteFor(GreenTheme).Accent;
    private Color green = PaletteFor(GreenTheme).SecondaryAccent;
    private Color muted = PaletteFor(GreenTheme).Muted;

    private readonly System.Windows.Forms.Timer timer = new() { Interval = 2000 };
    /// <summary>
    /// This timer is the layout-save debounce. For example, changes at 0, 300 and 600 ms each
    /// restart the 700 ms count, so the single save runs at about 1300 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer layoutSaveTimer = new() { Interval = 700 };
    private readonly TabControl tabs = new();
    private readonly FlowLayoutPanel navPanel = new();
    private readonly List<Button> navButtons = new();
    private readonly ToolStripStatusLabel footer = new("Starting…");
    private Button pauseButton = null!;
    private readonly Label refreshIndicator = new();
    private readonly Label tcpValue = new();
    private readonly Label udpValue = new();
    private readonly Label listenValue = new();
    private readonly Label procValue = new();
    private readonly Label visibleCount = new();
    private readonly Label detail = new();

    private bool monitoringPaused;
    private bool loading;
    private readonly List<ConnectionRow> current = new();
    private readonly HashSet<string> previous = new();
    private readonly List<string> history = new();
    private readonly DataGridView grid = new();
    private readonly DataGridView processGrid = new();
    // The item type is known before the grid is bound, so the columns find their properties.
    private readonly BindingSource binding = new() { DataSource = typeof(ConnectionRow) };
    private readonly TextBox search = new();
    private readonly ComboBox publisherFilterBox = new();
    private string activeFilter = "ALL";
    /// <summary>
    /// Index 0 is "ALL PUBLISHERS". MatchesPublisherFilter returns true for it, so both pages start
    /// with no rows hidden by publisher.
    /// </summary>
    private string activePublisherFilter = PublisherFilterOptions()[0];
    private string processPublisherFilter = PublisherFilterOptions()[0];
    private string processSearch = "";
    private readonly ConcurrentDictionary<string, string> dnsCache = new();
    private bool groupByProcess;
    /// <summary>
    /// GetProperty("") finds no property, so SortConnections leaves rows unsorted until a header is
    /// clicked. The first click on any column sorts it ascending, because its name differs from the
    /// empty string.
    /// </summary>
    private string sortProperty = "";
    private bool sortAscending = true;
    /// <summary>
    /// -1 makes ApplyProcessSort return at once. The first header click always sorts ascending,
    /// because no column index equals -1.
    /// </summary>
    private int processSortColumn = -1;
    private bool processSortAscending = true;
    private bool firewallRulePending;
    private bool highlightExe = true;
    /// <summary>
    /// This flag stays false until ActivateGridLayoutPersistence runs, and while it is false both
    /// ScheduleGridLayoutSave and SaveTableLayoutSettings return without writing.
    /// </summary>
    private bool gridLayoutPersistenceActive;
    /// <summary>
    /// Entries are keyed by image path, ignoring case. An entry is reused only while the file's
    /// length and write time still match.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProcessMetadata> imageMetadataCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each call builds a new dictionary. Its keys are the only states that LoadColorSettings
    /// accepts and the only rows on the Settings page. FormatConnectionCell looks up the State text
    /// with the default case-sensitive comparer, so a state must match a key exactly, hyphen
    /// included.
    /// </summary>
    private static Dictionary<string, Color> DefaultConnectionColors() => new()
    {
        ["ESTABLISHED"] = Color.FromArgb(95, 230, 140),
        ["LISTENING"] = Color.FromArgb(90, 200, 255),
        ["TIME-WAIT"] = Color.FromArgb(255, 190, 90),
        ["CLOSE-WAIT"] = Color.FromArgb(255, 135, 95),
        ["SYN-SENT"] = Color.FromArgb(180, 145, 255),
        ["BOUND"] = Color.FromArgb(170, 190, 205)
    };
    private readonly Dictionary<string, Color> connectionColors = DefaultConnectionColors();
    /// <summary>
    /// ShowProcessProperties adds each dialog, and the dialog's FormClosed handler removes it and
    /// disposes it.
    /// </summary>
    private readonly List<Form> openInspectorDialogs = new();

    private readonly UpdatePreferences updatePrefs = new();
    private Label? updateStatusLabel;
    private bool isCheckingUpdates;

    private readonly TextBox diagnosticPingHost = new();
    private readonly TextBox diagnosticDnsHost = new();
    private readonly List<Button> diagnosticRunButtons = new();
    private Button? diagnosticCancelButton;
    /// <summary>
    /// The simple view's CANCEL calls Cancel through ?., so a click when no source exists does
    /// nothing.
    /// </summary>
    private CancellationTokenSource? diagnosticCancellation;
    private readonly Label diagnosticStatus = new();
    private readonly RichTextBox diagnosticOutput = new();
    private readonly DataGridView diagnosticAdaptersGrid = new();
    private IReadOnlyList<NetworkDiagnosticsService.AdapterSnapshot> diagnosticAdapters = Array.Empty<NetworkDiagnosticsService.AdapterSnapshot>();
    private readonly StringBuilder diagnosticHistory = new();
    private Button? simpleModeButton;
    private Button? advancedModeButton;
    private readonly Panel diagnosticSimpleView = new() { Dock = DockStyle.Fill };
    private readonly Panel diagnosticAdvancedView = new() { Dock = DockStyle.Fill };
    private bool diagnosticsAdvanced;
    /// <summary>
    /// BuildSimpleNetworkView assigns both of these, so they stay null until that view is built.
    /// </summary>
    private Button? simpleRunButton;
    private Button? simpleCancelButton;
}
