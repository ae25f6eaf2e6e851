/*
 * Builds a task pane whose hidden-header TabControl is driven by a custom shell: an account bar on
 * top, a row of four icon buttons, then the tab pages. The constructor runs the designer setup
 * first, collapses the tab strip, adds the pages, and only then moves the TabControl into the
 * shell. The nav buttons select tabs, and the TabControl's SelectedIndexChanged event repaints the
 * button highlights, so the buttons and the selected tab stay in step however a tab gets selected.
 * Nav icons are drawn at runtime as small Excel-style sheets with a different overlay for each
 * button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web;
using System.Windows.Forms;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Configuration;
using ExcelAiAddin.Core.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class AiTaskPaneControl : UserControl
    {
        internal const bool IsLegacyDisabled = true;
        private AddinController _controller;
        private string _pendingTaskId;
        private string _pendingPythonScript;
        /// <summary>
        /// Static, so one value is shared by every instance of this control in the process rather
        /// than reset per pane.
        /// </summary>
        private static bool _webView2LoaderPathConfigured;
        private Panel? _chatRootPanel;
        private Panel? _chatWebHostPanel;
        private Panel? _chatHeaderPanel;
        private Panel? _chatInputPanel;
        private Panel? _chatActionsPanel;
        private FlowLayoutPanel? _chatSelectorsPanel;
        private FlowLayoutPanel? _chatTimeline;
        private Label? _chatRiskPolicyLabel;
        private Label? _riskSelectionLabel;
        private Label? _chatHeaderLabel;
        private ComboBox? _chatModelCombo;
        private ComboBox? _riskPolicyCombo;
        private Microsoft.Web.WebView2.WinForms.WebView2? _chatWebView;
        private bool _chatWebViewReady;
        private bool _chatWebViewPageReady;
        private Label? _chatWebViewStatusLabel;
        private Button? _chatNewSessionButton;
        private Button? _chatOptionsButton;
        private Button? _chatAccountButton;
        private ContextMenuStrip? _chatOptionsMenu;
        private ToolTip? _chatSelectorToolTip;
        private const int ChatModelComboMinWidth = 94;
        private const int ChatModelComboMaxWidth = 128;
        private const int ChatRiskComboWidth = 128;
        private const string ChatModelHeaderText = "(AI模型)";
        private const int ChatTimelineCardGap = 10;
        private const int ChatTimelineSidePadding = 10;
        private const int ChatBubbleMinContentWidth = 96;
        private const int ChatBubbleMaxWidth = 300;
        private const int AgentCardMinWidth = 260;
        private const int AgentCardMaxWidth = 760;
        private ChatModelOption? _lastValidChatModelOption;
        /// <summary>
        /// Keys compare case-insensitively, so "task1" and "TASK1" resolve to the same card entry.
        /// </summary>
        private readonly Dictionary<string, AgentTaskCard> _agentTaskCards = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Uses the same case-insensitive comparison as the card map, so a task id matches here
        /// whatever its casing.
        /// </summary>
        private readonly HashSet<string> _suppressedTaskIds = new(StringComparer.OrdinalIgnoreCase);
        private bool _suppressPreferenceSave;
        private bool _developerModeAvailable;
        private bool _developerModeEnabled;
        private string _lastAnnouncedChatModelKey = string.Empty;
        /// <summary>
        /// Starts as "Gateway" until something else assigns a different mode.
        /// </summary>
        private string _modelAccessMode = "Gateway";
        private bool _updatingDeveloperControls;
        private List<GatewayModelCatalogEntry> _gatewayModelCatalogEntries = new();
        private TableLayoutPanel? _shellPanel;
        private Panel? _accountBarPanel;
        private Label? _accountStatusLabel;
        private Button? _accountLogoutButton;
        private TableLayoutPanel? _primaryNavPanel;
        private Button? _navChatButton;
        private Button? _navTestButton;
        private Button? _navSettingsButton;
        private Button? _navAboutButton;
        private TabPage? _aboutTab;
        private Panel? _loginGatePanel;
        private TableLayoutPanel? _loginFormPanel;
        private RadioButton? _loginCodeModeRadio;
        private RadioButton? _loginPasswordModeRadio;
        private RadioButton? _loginRegisterModeRadio;
        private TextBox? _loginEmailBox;
        private TextBox? _loginPasswordBox;
        private TextBox? _loginCodeBox;
        private Button? _loginSendCodeButton;
        private Button? _loginVerifyButton;
        private Label? _loginStatusLabel;
        private bool _loginOperationInFlight;
        private Label? _developerSettingsLabel;
        private FlowLayoutPanel? _developerSettingsPanel;
        private CheckBox? _developerModeBox;
        private ComboBox? _modelAccessModeCombo;
        private Button? _saveDeveloperSettingsButton;
        private const string ChatInputPlaceholderText = "请输入你的 Excel 处理需求，例如：将当前工作表按“销售额”降序，并标注前 10 名。\r\nCtrl+Enter 提交";
        private const string DetailPreviewEmptyText = "";
        private const string DetailRiskEmptyText = "风险: 未生成脚本";
        private bool _chatPlaceholderActive;
        private TabPage? _testTab;
        private RichTextBox? _testScriptEditor;
        private Label? _testHintLabel;
        private Panel? _testLogPanel;
        private Label? _testLogLabel;
        private RichTextBox? _testLogBox;
        private FlowLayoutPanel? _testActionPanel;
        private Button? _runTestScriptButton;
        private Button? _lintTestScriptButton;
        private Button? _resetTestTemplateButton;
        private bool _stayOnCurrentTabForManualExecution;
        /// <summary>
        /// Sample Python script for the test tab. It falls back to "A1" when ctx has no
        /// "selection". It writes three status cells, tints the target range, and returns a
        /// dictionary whose "changes" list mirrors the three writes.
        /// </summary>
        private const string DefaultTestScriptTemplate =
            "def run(ctx):\n" +
            "    sheet = get_sheet()\n" +
            "    target = ctx.get(\"selection\") or \"A1\"\n" +
            "    now_text = pd.Timestamp.now().strftime(\"%Y-%m-%d %H:%M:%S\")\n" +
            "\n" +
            "    sheet.range(\"A1\").value = \"Python 运行成功\"\n" +
            "    sheet.range(\"A2\").value = f\"执行时间: {now_text}\"\n" +
            "    sheet.range(\"A3\").value = f\"当前选区: {target}\"\n" +
            "    sheet.range(target).color = (226, 239, 218)\n" +
            "\n" +
            "    return {\n" +
            "        \"summary\": \"主面板脚本执行完成\",\n" +
            "        \"affected_range\": target,\n" +
            "        \"affected_sheets\": sheet.name,\n" +
            "        \"estimated_cell_writes\": 3,\n" +
            "        \"changes\": [\n" +
            "            {\"address\": \"A1\", \"value\": \"Python 运行成功\"},\n" +
            "            {\"address\": \"A2\", \"value\": f\"执行时间: {now_text}\"},\n" +
            "            {\"address\": \"A3\", \"value\": f\"当前选区: {target}\"}\n" +
            "        ],\n" +
            "    }\n";
        private SplitContainer? _logsSplitContainer;
        private RichTextBox? _logDetailBox;
        private Panel? _logDetailHoverToolsPanel;
        private Button? _logDetailClearButton;
        private Button? _logDetailCopyButton;
        private Button? _logDetailInsertPromptButton;
        /// <summary>
        /// Preferred and minimum heights for the two halves of the logs split view; the top prefers
        /// 220 but may shrink to 120, and the bottom keeps at least 140.
        /// </summary>
        private const int LogsTopPanelPreferredSize = 220;
        private const int LogsTopPanelMinPreferredSize = 120;
        private const int LogsBottomPanelMinPreferredSize = 140;
        private readonly List<AuditLogEntry> _visibleLogs = new();
        private readonly List<AddinController.PromptHistoryItem> _promptHistoryItems = new();
        private System.ComponentModel.IContainer components;
        private TabControl _tabs;
        private TabPage _chatTab;
        private TabPage _previewTab;
        private TabPage _logsTab;
        private TabPage _settingsTab;
        private RichTextBox _chatHistory;
        private TextBox _chatInput;
        private Button _sendButton;
        private RichTextBox _scriptPreview;
        private Label _riskLabel;
        private Button _executeButton;
        private ListBox _logList;
        private TableLayoutPanel _settingsPanel;
        private Label _providerLabel;
        private Label _modelLabel;
        private Label _baseUrlLabel;
        private Label _apiKeyLabel;
        private ComboBox _providerCombo;
        private TextBox _modelBox;
        private TextBox _baseUrlBox;
        private TextBox _apiKeyBox;
        private FlowLayoutPanel _settingsButtonsPanel;
        private Button _saveSettingsButton;
        private Button _reloadSettingsButton;
        private Button _testModelButton;
        private Button _openRuntimeFolderButton;

        public AiTaskPaneControl()
        {
            // Must run first: the designer code creates _tabs and the other designer fields that
            // the steps below read.
            InitializeComponent();
            if (_tabs != null)
            {
                // With fixed sizing, flat buttons and a 1x1 item size, the built-in tab headers
                // shrink to almost nothing. Pages are then switched only through the custom nav
                // buttons.
                _tabs.Multiline = false;
                _tabs.Appearance = TabAppearance.FlatButtons;
                _tabs.SizeMode = TabSizeMode.Fixed;
                _tabs.ItemSize = new Size(1, 1);
            }

            // The pages are added before InitializeShellNavigation so the TabControl it moves into
            // the shell already holds them. Each initializer returns early if its target already
            // exists, so a second call adds nothing twice.
            InitializeMainTab();
            InitializeLogsTab();
            InitializeTestTab();
            InitializeAboutTab();
            InitializeShellNavigation();
            InitializeLoginGate();
            // Disposes the chat WebView2 together with the control. Any exception it throws is
            // swallowed so that disposing the pane itself does not fail.
            Disposed += (_, _) =>
            {
                if (_chatWebView != null)
                {
                    try
                    {
                        _chatWebView.Dispose();
                    }
                    catch
                    {
                    }
                }
            };
        }

        /// <summary>
        /// Moves _tabs out of this control into a three-row layout (account bar, nav buttons, tabs)
        /// and wires the nav buttons to tab switches.
        /// </summary>
        private void InitializeShellNavigation()
        {
            // Returns when there is nothing to wrap or when the shell was already built, so
            // repeated calls are no-ops.
            if (_tabs == null || _shellPanel != null)
            {
                return;
            }

            // Detaches the TabControl from this control so it can be re-parented into the shell's
            // third row.
            Controls.Remove(_tabs);

            _tabs.Dock = DockStyle.Fill;
            // Keeps the nav highlight in sync even when a tab is selected in code, such as by
            // SwitchToAbout.
            _tabs.SelectedIndexChanged += (_, _) =>
            {
                UpdatePrimaryNavigationState();
            };

            _shellPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                BackColor = Color.White
            };
            // Rows are 30 px for the account bar and 78 px for the nav buttons, with the rest
            // going to the tabs. The 78 px row fits the 64 px minimum button height plus the nav
            // panel's 6 px top and bottom padding.
            _shellPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            _shellPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
            _shellPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _accountBarPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 4, 8, 4),
                BackColor = Color.FromArgb(245, 249, 246)
            };

            var accountLabel = new Label
            {
                Dock = DockStyle.Left,
                Width = 116,
                Text = "ExcelAI 助手",
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(134))),
                ForeColor = Color.FromArgb(25, 107, 55),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Starts hidden. Clicking it calls SignOutGatewayAccount.
            _accountLogoutButton = new Button
            {
                Dock = DockStyle.Right,
                Width = 56,
                Text = "退出",
                FlatStyle = FlatStyle.Flat,
                Visible = false,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(88, 88, 88)
            };
            _accountLogoutButton.FlatAppearance.BorderColor = Color.FromArgb(207, 222, 211);
            _accountLogoutButton.Click += (_, _) => SignOutGatewayAccount();

            _accountStatusLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "未登录",
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(80, 80, 80),
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(4, 0, 8, 0)
            };

            // WinForms docks controls from the last added to the first. So accountLabel docks left
            // first, then the logout button docks right, and the Fill status label takes only the
            // space between them. Changing the add order would let the label cover the others.
            _accountBarPanel.Controls.Add(_accountStatusLabel);
            _accountBarPanel.Controls.Add(_accountLogoutButton);
            _accountBarPanel.Controls.Add(accountLabel);

            _primaryNavPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 4,
                Padding = new Padding(6, 6, 6, 6),
                BackColor = Color.White
            };
            // Four equal 25% columns, one per nav button, so the buttons share the width evenly as
            // the pane resizes.
            for (var index = 0; index < 4; index++)
            {
                _primaryNavPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            }
            _primaryNavPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Each button gets its own freshly drawn 32x32 icon; the kind string picks the
            // overlay.
            _navChatButton = CreatePrimaryNavButton("智能对话", CreateExcelNavIcon("chat"));
            _navTestButton = CreatePrimaryNavButton("模型测试", CreateExcelNavIcon("test"));
            _navSettingsButton = CreatePrimaryNavButton("设置", CreateExcelNavIcon("settings"));
            _navAboutButton = CreatePrimaryNavButton("关于", CreateExcelNavIcon("about"));
            _navChatButton.Click += (_, _) => SwitchToMainTab();
            _navTestButton.Click += (_, _) => SwitchToPythonTest();
            _navSettingsButton.Click += (_, _) => SwitchToSettings();
            _navAboutButton.Click += (_, _) => SwitchToAbout();

            _primaryNavPanel.Controls.Add(_navChatButton, 0, 0);
            _primaryNavPanel.Controls.Add(_navTestButton, 1, 0);
            _primaryNavPanel.Controls.Add(_navSettingsButton, 2, 0);
            _primaryNavPanel.Controls.Add(_navAboutButton, 3, 0);

            _shellPanel.Controls.Add(_accountBarPanel, 0, 0);
            _shellPanel.Controls.Add(_primaryNavPanel, 0, 1);
            _shellPanel.Controls.Add(_tabs, 0, 2);

            Controls.Add(_shellPanel);
            // Applies the initial highlight and account text once, since no SelectedIndexChanged
            // event has fired yet.
            UpdatePrimaryNavigationState();
            UpdateAccountHeader();
        }

        /// <summary>
        /// Builds a flat, fill-docked nav button with the icon stacked above the label; the 64x64
        /// minimum size keeps the icon and text from clipping.
        /// </summary>
        private static Button CreatePrimaryNavButton(string text, Image image)
        {
            return new Button
            {
                Dock = DockStyle.Fill,
                Text = text,
                Image = image,
                TextImageRelation = TextImageRelation.ImageAboveText,
                ImageAlign = ContentAlignment.TopCenter,
                TextAlign = ContentAlignment.BottomCenter,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(58, 58, 58),
                Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point, 134),
                Margin = new Padding(3, 0, 3, 0),
                Padding = new Padding(0, 3, 0, 3),
                MinimumSize = new Size(64, 64),
                FlatAppearance =
                {
                    BorderColor = Color.FromArgb(218, 226, 221),
                    MouseOverBackColor = Color.FromArgb(238, 248, 242)
                }
            };
        }

        /// <summary>
        /// Highlights the button for the current tab. The chat button counts as active on both the
        /// chat tab and the preview tab, so moving between those two keeps "智能对话" lit.
        /// </summary>
        private void UpdatePrimaryNavigationState()
        {
            SetPrimaryNavButtonState(_navChatButton, ReferenceEquals(_tabs?.SelectedTab, _chatTab) || ReferenceEquals(_tabs?.SelectedTab, _previewTab));
            SetPrimaryNavButtonState(_navTestButton, ReferenceEquals(_tabs?.SelectedTab, _testTab));
            SetPrimaryNavButtonState(_navSettingsButton, ReferenceEquals(_tabs?.SelectedTab, _settingsTab));
            SetPrimaryNavButtonState(_navAboutButton, ReferenceEquals(_tabs?.SelectedTab, _aboutTab));
        }

        /// <summary>
        /// Missing buttons are ignored, so this can run before or without the nav row.
        /// </summary>
        private static void SetPrimaryNavButtonState(Button? button, bool active)
        {
            if (button == null)
            {
                return;
            }

            button.BackColor = active ? Color.FromArgb(226, 245, 232) : Color.White;
            button.ForeColor = active ? Color.FromArgb(20, 98, 53) : Color.FromArgb(58, 58, 58);
            button.FlatAppearance.BorderColor = active ? Color.FromArgb(47, 145, 83) : Color.FromArgb(218, 226, 221);
            // Builds a new Font from the current one, changing only the style; active buttons turn
            // bold.
            button.Font = new Font(button.Font, active ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// Draws a 32x32 transparent icon: a shadowed green sheet with a white 14x17 grid and a
        /// white "X", then one overlay chosen by kind, compared case-insensitively. Any kind other
        /// than chat, test or settings, such as "about", falls through to the "i" glyph. The
        /// returned bitmap is not disposed here and is handed on to the caller.
        /// </summary>
        private static Bitmap CreateExcelNavIcon(string kind)
        {
            var bitmap = new Bitmap(32, 32);
            using var graphics = Graphics.FromImage(bitmap);
            using var grid = new Pen(Color.FromArgb(144, 207, 165), 1f);
            using var outline = new Pen(Color.FromArgb(19, 112, 58), 2f);
            using var white = new SolidBrush(Color.White);
            using var green = new SolidBrush(Color.FromArgb(33, 160, 89));
            using var darkGreen = new SolidBrush(Color.FromArgb(18, 115, 60));

            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            using var shadow = new SolidBrush(Color.FromArgb(35, 0, 0, 0));
            // The shadow is the sheet rectangle moved 2 px right and 2 px down, drawn first so the
            // green sheet covers all but its lower-right edge.
            graphics.FillRectangle(shadow, 7, 5, 22, 25);
            graphics.FillRectangle(green, 5, 3, 22, 25);
            graphics.FillRectangle(white, 10, 7, 14, 17);
            // With a step of 5, the loop draws vertical grid lines at x=14 and x=19 only, because
            // 24 passes the limit of 20.
            for (var x = 14; x <= 20; x += 5)
            {
                graphics.DrawLine(grid, x, 7, x, 24);
            }

            // Horizontal grid lines fall at y=12, 16 and 20 within the white area, which spans y 7
            // to 24.
            for (var y = 12; y <= 20; y += 4)
            {
                graphics.DrawLine(grid, 10, y, 24, y);
            }

            using (var font = new Font("Arial", 10F, FontStyle.Bold, GraphicsUnit.Point))
            {
                graphics.DrawString("X", font, white, new PointF(1.5f, 8f));
            }

            // The chat overlay is a white speech bubble with a tail, outlined in green, with two
            // dark dots drawn inside it.
            if (string.Equals(kind, "chat", StringComparison.OrdinalIgnoreCase))
            {
                using var bubbleFill = new SolidBrush(Color.FromArgb(255, 255, 255));
                using var bubbleOutline = new Pen(Color.FromArgb(23, 125, 72), 1.5f);
                graphics.FillEllipse(bubbleFill, 13, 9, 16, 12);
                graphics.DrawEllipse(bubbleOutline, 13, 9, 16, 12);
                graphics.FillPolygon(bubbleFill, new[]
                {
                    new Point(20, 20),
                    new Point(23, 25),
                    new Point(24, 20)
                });
                graphics.DrawLine(bubbleOutline, 20, 20, 23, 25);
                graphics.DrawLine(bubbleOutline, 23, 25, 24, 20);
                graphics.FillEllipse(darkGreen, 18, 14, 2, 2);
                graphics.FillEllipse(darkGreen, 22, 14, 2, 2);
                return bitmap;
            }

            // The test overlay is a thick stroke with a circle drawn where the stroke ends.
            if (string.Equals(kind, "test", StringComparison.OrdinalIgnoreCase))
            {
                using var tube = new Pen(Color.FromArgb(23, 125, 72), 2.2f);
                graphics.DrawLine(tube, 14, 22, 18, 26);
                graphics.DrawLine(tube, 18, 26, 27, 12);
                graphics.DrawEllipse(outline, 17, 9, 10, 10);
                return bitmap;
            }

            // The settings overlay is a wheel of two rings centred at (21,17).
            if (string.Equals(kind, "settings", StringComparison.OrdinalIgnoreCase))
            {
                graphics.DrawEllipse(outline, 15, 11, 12, 12);
                graphics.DrawEllipse(outline, 19, 15, 4, 4);
                // Eight spokes at 45° steps with radius 8: spoke 0 ends at (29,17), spoke 2 at
                // (21,25) and spoke 4 at (13,17).
                for (var spoke = 0; spoke < 8; spoke++)
                {
                    var angle = Math.PI * 2d * spoke / 8d;
                    var x = 21 + Math.Cos(angle) * 8d;
                    var y = 17 + Math.Sin(angle) * 8d;
                    graphics.DrawLine(outline, 21f, 17f, (float)x, (float)y);
                }

                return bitmap;
            }

            // Reached for every unmatched kind and draws the "i" glyph over the base sheet.
            using (var font = new Font("Segoe UI", 16F, FontStyle.Bold, GraphicsUnit.Point))
            {
                graphics.DrawString("i", font, darkGreen, new PointF(18f, 7f));
            }

            return bitmap;
        }

        /// <summary>
        /// Adds the "关于" page once; returns early when there is no TabControl or when the page
        /// already exists.
        /// </summary>
        private void InitializeAboutTab()
        {
            if (_tabs == null || _aboutTab != null)
            {
                return;
            }

            _aboutTab = new TabPage
            {
                Name = "_aboutTab",
                Text = "关于",
                Padding = new Padding(12),
                BackColor = Color.White
            };

            var title = new Label
            {
                Dock = DockStyle.Top,
                Height = 34,
                Text = "ExcelAI 助手",
                Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(134))),
                ForeColor = Color.FromArgb(25, 107, 55),
                TextAlign = ContentAlignment.MiddleLeft
            };
            var body = new Label
            {
                Dock = DockStyle.Fill,
                Text = "智能对话、模型测试、设置和账号登录已集成在同一个任务窗格中。\r\n\r\n当前版本支持通过中心网关进行邮箱验证码注册/登录，并在登录后自动携带用户身份访问网关。",
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134))),
                ForeColor = Color.FromArgb(70, 70, 70),
                TextAlign = ContentAlignment.TopLeft
            };

            // Body (Fill) is added before title (Top). Because docking runs from the last added
            // control, the title claims the top 34 px and the body fills what remains.
            _aboutTab.Controls.Add(body);
            _aboutTab.Controls.Add(title);
            _tabs.TabPages.Add(_aboutTab);
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-queues itself with BeginInvoke and
        /// returns at once, so the switch happens later. Selecting the page raises
        /// SelectedIndexChanged, which updates the nav highlight.
        /// </summary>
        private void SwitchToAbout()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(SwitchToAbout));
                return;
            }

            // Does nothing if the About page was never created, for example when _tabs was null
            // during construction.
            if (_aboutTab != null)
            {
                _tabs.SelectedTab = _aboutTab;
            }
        }
    }
}
