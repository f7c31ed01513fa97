/*
 * Shows a read-only window for whole physical disks, from which the user can run a sequential read
 * speed test, a bad-block scan or a health query on one chosen disk. The constructor checks for
 * administrator rights, builds the controls and fills the disk list. Each button handler checks
 * the shared state, captures the selected disk and runs the worker call on the thread pool with
 * Task.Run. Progress comes back to the UI thread through OnProgress, and the final text goes into
 * _lastReport for export. The fields _running, _cts and the two close flags keep to one operation
 * at a time and let the window close only after the running operation has unwound.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DiskSpeedTest.Benchmark;

namespace DiskSpeedTest
{
    /// <summary>
    /// One instance owns all its controls and state. Only one read, scan or health query runs at a
    /// time, and the _running flag enforces this.
    /// </summary>
    internal sealed class WholeDiskForm : Form
    {
        /// <summary>
        /// Holds the disks in the same order as the combo box items, so _diskCombo.SelectedIndex
        /// indexes straight into this list. LoadDisks clears and refills both together.
        /// </summary>
        private readonly List<PhysicalDiskInfo> _disks;
        private ComboBox _diskCombo;
        private Label _diskInfoLabel;
        private Label _adminLabel;
        private Button _adminButton;
        private Button _readButton;
        private Button _scanButton;
        private Button _healthButton;
        private Button _stopButton;
        private Button _exportButton;
        private Button _refreshButton;
        private ProgressBar _progress;
        private Label _phaseLabel;
        private Label _speedLabel;
        private Label _detailLabel;
        private Label _badLabel;
        private Label _statusLabel;
        private TextBox _resultBox;
        /// <summary>
        /// Read once in the constructor and never refreshed. It gates the action buttons, the
        /// warning text and EnsureReady.
        /// </summary>
        private bool _isAdmin;
        /// <summary>
        /// True from SetRunning(true) until the finally block of the running operation calls
        /// SetRunning(false). LoadDisks, the start methods, OnProgress and OnFormClosing all check
        /// it.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Set by OnFormClosing after the user confirms exit during a run. The finally blocks then
        /// close the window once the run has ended.
        /// </summary>
        private bool _closeWhenDone;
        /// <summary>
        /// Lets the second, programmatic Close pass through OnFormClosing without the confirmation
        /// question.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// A new source is created for each operation, then disposed and set to null in that
        /// operation's finally block. Callers use ?. so that a cancel while idle does nothing.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Null means there is nothing to export. It is cleared at the start of each operation and
        /// set only when an operation finishes without an exception.
        /// </summary>
        private string _lastReport;

        /// <summary>
        /// Order matters here. _isAdmin and _disks must exist before LoadDisks reads them, and
        /// BuildUi must create the combo box and labels before LoadDisks writes to them.
        /// </summary>
        public WholeDiskForm()
        {
            Text = "整盘读取 / 坏道扫描（只读）";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 620);
            MinimumSize = new Size(840, 580);
            Font = SystemFonts.MessageBoxFont;
            BackColor = SystemColors.Control;
            _isAdmin = RawDiskAccess.IsAdministrator();
            _disks = new List<PhysicalDiskInfo>();
            BuildUi();
            LoadDisks();
        }

        /// <summary>
        /// Stacks a fixed 62-pixel header, a content area that takes all remaining height, and a
        /// fixed 34-pixel status bar in a single column.
        /// </summary>
        private void BuildUi()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.Margin = Padding.Empty;
            root.Padding = Padding.Empty;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            root.Controls.Add(BuildHeader(), 0, 0);
            root.Controls.Add(BuildContent(), 0, 1);
            root.Controls.Add(BuildStatusBar(), 0, 2);
            Controls.Add(root);
        }

        /// <summary>
        /// The title and subtitle use absolute positions inside a plain panel rather than a layout
        /// grid.
        /// </summary>
        private Control BuildHeader()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            Label title = new Label();
            title.AutoSize = true;
            title.Text = "整盘读取 / 坏道扫描（只读）";
            title.Font = new Font(Font.FontFamily, 17F, FontStyle.Bold);
            title.Location = new Point(16, 7);
            panel.Controls.Add(title);
            Label subtitle = new Label();
            subtitle.AutoSize = true;
            subtitle.Text = "从磁盘 0 号扇区开始逐块读取，不写入任何数据；整盘扫描可能耗时较长。";
            subtitle.ForeColor = SystemColors.GrayText;
            subtitle.Location = new Point(18, 39);
            panel.Controls.Add(subtitle);
            return panel;
        }

        /// <summary>
        /// The disk, button and progress groups get fixed heights of 150, 76 and 160 pixels, and
        /// the result box takes whatever height remains.
        /// </summary>
        private Control BuildContent()
        {
            TableLayoutPanel content = new TableLayoutPanel();
            content.Dock = DockStyle.Fill;
            content.ColumnCount = 1;
            content.RowCount = 4;
            content.Padding = new Padding(12, 4, 12, 8);
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 150F));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 160F));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            content.Controls.Add(BuildDiskGroup(), 0, 0);
            content.Controls.Add(BuildButtonsGroup(), 0, 1);
            content.Controls.Add(BuildProgressGroup(), 0, 2);
            content.Controls.Add(BuildResultGroup(), 0, 3);
            return content;
        }

        /// <summary>
        /// Builds the disk picker, the info line and the administrator row. It also wires their
        /// events after every control exists, so a handler never sees a missing field.
        /// </summary>
        private Control BuildDiskGroup()
        {
            GroupBox group = new GroupBox();
            group.Text = "物理磁盘（整盘，只读）";
            group.Dock = DockStyle.Fill;
            group.Padding = new Padding(10);

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 2;
            grid.RowCount = 3;
            grid.Margin = Padding.Empty;
            grid.Padding = Padding.Empty;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Label diskLabel = new Label();
            diskLabel.Text = "物理磁盘";
            diskLabel.Dock = DockStyle.Fill;
            diskLabel.TextAlign = ContentAlignment.MiddleLeft;
            grid.Controls.Add(diskLabel, 0, 0);

            TableLayoutPanel selectRow = new TableLayoutPanel();
            selectRow.Dock = DockStyle.Fill;
            selectRow.ColumnCount = 2;
            selectRow.RowCount = 1;
            selectRow.Margin = Padding.Empty;
            selectRow.Padding = Padding.Empty;
            selectRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            selectRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            selectRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _diskCombo = new ComboBox();
            _diskCombo.Dock = DockStyle.Fill;
            // DropDownList prevents typed entries, so the selected index always refers to an item
            // that LoadDisks added and therefore to an entry of _disks.
            _diskCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _diskCombo.Margin = new Padding(2, 2, 4, 2);
            _refreshButton = new Button();
            _refreshButton.Text = "刷新";
            _refreshButton.Dock = DockStyle.Fill;
            _refreshButton.Margin = new Padding(2, 2, 2, 2);
            selectRow.Controls.Add(_diskCombo, 0, 0);
            selectRow.Controls.Add(_refreshButton, 1, 0);
            grid.Controls.Add(selectRow, 1, 0);

            _diskInfoLabel = new Label();
            _diskInfoLabel.Dock = DockStyle.Fill;
            _diskInfoLabel.TextAlign = ContentAlignment.MiddleLeft;
            _diskInfoLabel.AutoEllipsis = true;
            _diskInfoLabel.ForeColor = SystemColors.GrayText;
            _diskInfoLabel.Text = "正在读取物理磁盘列表…";
            grid.Controls.Add(_diskInfoLabel, 0, 1);
            grid.SetColumnSpan(_diskInfoLabel, 2);

            TableLayoutPanel adminRow = new TableLayoutPanel();
            adminRow.Dock = DockStyle.Fill;
            adminRow.ColumnCount = 2;
            adminRow.RowCount = 1;
            adminRow.Margin = Padding.Empty;
            adminRow.Padding = Padding.Empty;
            adminRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            adminRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            adminRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _adminLabel = new Label();
            _adminLabel.Dock = DockStyle.Fill;
            _adminLabel.AutoEllipsis = true;
            _adminLabel.TextAlign = ContentAlignment.MiddleLeft;
            _adminLabel.ForeColor = SystemColors.GrayText;
            _adminLabel.Text = "只读，不写盘；SSD 内部坏块可能被主控重映射，扫描只反映逻辑坏块。";
            _adminButton = new Button();
            _adminButton.Text = "以管理员身份重启";
            _adminButton.Dock = DockStyle.Fill;
            // Starts hidden. LoadDisks shows it only when the process is not elevated.
            _adminButton.Visible = false;
            _adminButton.Margin = new Padding(2, 2, 2, 2);
            adminRow.Controls.Add(_adminLabel, 0, 0);
            adminRow.Controls.Add(_adminButton, 1, 0);
            grid.Controls.Add(adminRow, 0, 2);
            grid.SetColumnSpan(adminRow, 2);

            group.Controls.Add(grid);

            // Also fires when LoadDisks sets SelectedIndex to 0, and when clearing the items
            // resets the index. UpdateDiskInfo ignores out-of-range indexes for that reason.
            _diskCombo.SelectedIndexChanged += delegate (object sender, EventArgs e)
            {
                UpdateDiskInfo();
            };
            _refreshButton.Click += delegate (object sender, EventArgs e)
            {
                LoadDisks();
            };
            _adminButton.Click += delegate (object sender, EventArgs e)
            {
                RestartAsAdministrator();
            };
            return group;
        }

        /// <summary>
        /// Stop and Export start disabled. SetRunning and the operation methods later switch them
        /// based on _running and _lastReport.
        /// </summary>
        private Control BuildButtonsGroup()
        {
            GroupBox group = new GroupBox();
            group.Text = "操作";
            group.Dock = DockStyle.Fill;
            group.Padding = new Padding(10);

            FlowLayoutPanel row = new FlowLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.FlowDirection = FlowDirection.LeftToRight;
            row.WrapContents = false;
            row.Padding = new Padding(0, 4, 0, 0);

            _readButton = new Button();
            _readButton.Text = "整盘读取测速";
            _readButton.Width = 150;
            _readButton.Height = 34;
            _readButton.Margin = new Padding(0, 0, 8, 0);
            _scanButton = new Button();
            _scanButton.Text = "坏道扫描";
            _scanButton.Width = 120;
            _scanButton.Height = 34;
            _scanButton.Margin = new Padding(0, 0, 8, 0);
            _healthButton = new Button();
            _healthButton.Text = "健康/寿命";
            _healthButton.Width = 110;
            _healthButton.Height = 34;
            _healthButton.Margin = new Padding(0, 0, 8, 0);
            _stopButton = new Button();
            _stopButton.Text = "停止";
            _stopButton.Width = 90;
            _stopButton.Height = 34;
            _stopButton.Enabled = false;
            _stopButton.Margin = new Padding(0, 0, 8, 0);
            _exportButton = new Button();
            _exportButton.Text = "导出报告";
            _exportButton.Width = 110;
            _exportButton.Height = 34;
            _exportButton.Enabled = false;
            _exportButton.Margin = new Padding(0, 0, 8, 0);

            row.Controls.Add(_readButton);
            row.Controls.Add(_scanButton);
            row.Controls.Add(_healthButton);
            row.Controls.Add(_stopButton);
            row.Controls.Add(_exportButton);
            group.Controls.Add(row);

            // These async lambdas become async void event handlers. Each start method catches its
            // own exceptions inside its try block, so failures there do not escape to the message
            // loop.
            _readButton.Click += async delegate (object sender, EventArgs e)
            {
                await StartReadAsync();
            };
            _scanButton.Click += async delegate (object sender, EventArgs e)
            {
                await StartScanAsync();
            };
            _healthButton.Click += async delegate (object sender, EventArgs e)
            {
                await ShowHealthAsync();
            };
            _stopButton.Click += delegate (object sender, EventArgs e)
            {
                StopTest();
            };
            _exportButton.Click += delegate (object sender, EventArgs e)
            {
                ExportReport();
            };
            // BuildUi runs only once, so the closing handler is attached exactly once.
            FormClosing += OnFormClosing;
            return group;
        }

        /// <summary>
        /// Four text rows show the phase, speed, amount and bad-block count, with the progress bar
        /// filling the remaining height.
        /// </summary>
        private Control BuildProgressGroup()
        {
            GroupBox group = new GroupBox();
            group.Text = "进度";
            group.Dock = DockStyle.Fill;
            group.Padding = new Padding(10);

            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            panel.RowCount = 5;
            panel.Margin = Padding.Empty;
            panel.Padding = Padding.Empty;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _phaseLabel = new Label();
            _phaseLabel.Dock = DockStyle.Fill;
            _phaseLabel.Text = "就绪";
            _phaseLabel.Font = new Font(Font.FontFamily, 10F, FontStyle.Bold);
            _phaseLabel.TextAlign = ContentAlignment.MiddleLeft;
            _speedLabel = new Label();
            _speedLabel.Dock = DockStyle.Fill;
            _speedLabel.Text = "当前速度：—    平均：—";
            _speedLabel.TextAlign = ContentAlignment.MiddleLeft;
            _detailLabel = new Label();
            _detailLabel.Dock = DockStyle.Fill;
            _detailLabel.Text = "已读取：—    用时：—";
            _detailLabel.ForeColor = SystemColors.GrayText;
            _detailLabel.TextAlign = ContentAlignment.MiddleLeft;
            _badLabel = new Label();
            _badLabel.Dock = DockStyle.Fill;
            _badLabel.Text = "坏块：—";
            _badLabel.ForeColor = SystemColors.GrayText;
            _badLabel.TextAlign = ContentAlignment.MiddleLeft;
            _progress = new ProgressBar();
            _progress.Dock = DockStyle.Fill;
            _progress.Minimum = 0;
            // A maximum of 1000 gives the bar tenth-of-a-percent resolution. OnProgress scales
            // bytes done into this 0 to 1000 range.
            _progress.Maximum = 1000;
            _progress.Value = 0;
            _progress.Margin = new Padding(0, 6, 0, 2);

            panel.Controls.Add(_phaseLabel, 0, 0);
            panel.Controls.Add(_speedLabel, 0, 1);
            panel.Controls.Add(_detailLabel, 0, 2);
            panel.Controls.Add(_badLabel, 0, 3);
            panel.Controls.Add(_progress, 0, 4);
            group.Controls.Add(panel);
            return group;
        }

        private Control BuildResultGroup()
        {
            GroupBox group = new GroupBox();
            group.Text = "结果";
            group.Dock = DockStyle.Fill;
            group.Padding = new Padding(10);
            _resultBox = new TextBox();
            _resultBox.Dock = DockStyle.Fill;
            _resultBox.Multiline = true;
            _resultBox.ReadOnly = true;
            _resultBox.ScrollBars = ScrollBars.Both;
            // Word wrap is off so that each bad-block line in the scan report, with its offset,
            // LBA and error, stays on a single line.
            _resultBox.WordWrap = false;
            _resultBox.Font = new Font(Font.FontFamily, 9F);
            _resultBox.Text = "整盘读取 / 坏道扫描为只读操作。" + Environment.NewLine +
                "选择物理磁盘后，点击“整盘读取测速”或“坏道扫描”。" + Environment.NewLine +
                "测试会从磁盘 0 号扇区开始，按顺序读取到磁盘末尾。" + Environment.NewLine;
            // As in MainForm: a panel between the group and the text box keeps Mono from laying
            // the box out one line high.
            Panel holder = new Panel();
            holder.Dock = DockStyle.Fill;
            holder.Controls.Add(_resultBox);
            group.Controls.Add(holder);
            return group;
        }

        /// <summary>
        /// The status label is returned directly as the bottom row. Most actions write a short
        /// one-line state to it.
        /// </summary>
        private Control BuildStatusBar()
        {
            _statusLabel = new Label();
            _statusLabel.Dock = DockStyle.Fill;
            _statusLabel.BorderStyle = BorderStyle.FixedSingle;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _statusLabel.Padding = new Padding(8, 0, 0, 0);
            _statusLabel.Text = "就绪";
            return _statusLabel;
        }

        /// <summary>
        /// Rebuilds the disk list and the combo box, then recomputes the admin warning and which
        /// buttons are enabled. It returns immediately during a run, so the list is not replaced
        /// while an operation works on a disk it captured.
        /// </summary>
        private void LoadDisks()
        {
            if (_running)
            {
                return;
            }
            _disks.Clear();
            try
            {
                // If enumeration throws, the error is shown and _disks stays empty. The code below
                // still runs, so the UI ends up in the no-disks state instead of keeping stale
                // entries.
                _disks.AddRange(PhysicalDiskInventory.GetDisks());
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "读取物理磁盘列表失败：" + Environment.NewLine + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine +
                    "整盘功能需要管理员权限；PE 下请以 SYSTEM 运行。", "整盘读取 / 坏道扫描", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            _diskCombo.Items.Clear();
            // Items are added in list order. This keeps combo index n matched to _disks[n].
            for (int index = 0; index < _disks.Count; index++)
            {
                PhysicalDiskInfo disk = _disks[index];
                _diskCombo.Items.Add("磁盘 " + disk.Number + ": " + disk.MediaText + "  ·  " + Format.Bytes(disk.Size) + "  ·  " + disk.BytesPerSector + " B/扇区");
            }
            _adminLabel.ForeColor = _isAdmin ? SystemColors.GrayText : Color.Firebrick;
            _adminLabel.Text = _isAdmin ? "只读，不写盘；SSD 内部坏块可能被主控重映射，扫描只反映逻辑坏块。"
                : "不是管理员权限，整盘读取/扫描会失败，请点击右侧按钮重启。";
            _adminButton.Visible = !_isAdmin;
            // The three action buttons need both elevation and at least one disk. SetRunning
            // applies the same rule, with not running added.
            _readButton.Enabled = _isAdmin && _disks.Count > 0;
            _scanButton.Enabled = _isAdmin && _disks.Count > 0;
            _healthButton.Enabled = _isAdmin && _disks.Count > 0;
            if (_disks.Count == 0)
            {
                _diskInfoLabel.Text = "未找到物理磁盘。整盘功能需要管理员权限。";
                _statusLabel.Text = "未找到物理磁盘；请以管理员身份运行。";
            }
            else
            {
                // Setting the index raises SelectedIndexChanged, which already calls
                // UpdateDiskInfo. The direct call that follows repeats that update.
                _diskCombo.SelectedIndex = 0;
                UpdateDiskInfo();
            }
        }

        /// <summary>
        /// Shows the selected disk in the info line and status bar. It does nothing when no valid
        /// item is selected, which happens while the combo is being cleared.
        /// </summary>
        private void UpdateDiskInfo()
        {
            int index = _diskCombo.SelectedIndex;
            if (index < 0 || index >= _disks.Count)
            {
                return;
            }
            PhysicalDiskInfo disk = _disks[index];
            _diskInfoLabel.Text = disk.MediaText + "  ·  " + Format.Bytes(disk.Size) + "  ·  " + disk.BytesPerSector + " B/扇区  ·  物理磁盘 " + disk.Number;
            _statusLabel.Text = "已选择磁盘 " + disk.Number + "，将从偏移 0 开始只读读取。";
        }

        /// <summary>
        /// Runs a whole-disk sequential read starting at offset 0. The disk is taken from the list
        /// before the worker starts, and the combo is disabled during the run, so the disk cannot
        /// change mid-run.
        /// </summary>
        private async Task StartReadAsync()
        {
            if (_running || !EnsureReady())
            {
                return;
            }
            PhysicalDiskInfo disk = _disks[_diskCombo.SelectedIndex];
            // The source must exist before SetRunning(true) enables Stop, so a click on Stop
            // always finds a token to cancel.
            _cts = new CancellationTokenSource();
            _lastReport = null;
            _exportButton.Enabled = false;
            _resultBox.Text = "";
            _progress.Value = 0;
            _phaseLabel.Text = "整盘顺序读取";
            _speedLabel.Text = "当前速度：—    平均：—";
            _detailLabel.Text = "已读取：—    用时：—";
            _badLabel.Text = "坏块：—";
            _statusLabel.Text = "正在读取整盘…";
            SetRunning(true);
            try
            {
                // Progress<T> captures the UI synchronization context at construction. Built here
                // on the UI thread, it delivers each report to OnProgress on the UI thread.
                Progress<RawTestProgress> progress = new Progress<RawTestProgress>(OnProgress);
                // The token passed to Task.Run only prevents the delegate from starting if it is
                // already cancelled. Cancelling a read in progress depends on RawDiskTester
                // observing the token. Either way the await ends in OperationCanceledException,
                // which the catch below handles.
                RawReadResult result = await Task.Run(delegate
                {
                    return RawDiskTester.RunRead(disk, 0L, progress, _cts.Token, 1048576);
                }, _cts.Token);
                // After the await, the code is back on the UI thread. The bar is forced to full
                // because the last progress report may have fallen short of TotalBytes.
                _progress.Value = 1000;
                _phaseLabel.Text = "整盘读取完成";
                _statusLabel.Text = "整盘读取完成";
                _lastReport = BuildReadReport(result);
                _resultBox.Text = _lastReport;
                _exportButton.Enabled = true;
            }
            catch (OperationCanceledException)
            {
                _phaseLabel.Text = "已停止";
                _statusLabel.Text = "整盘读取已停止。";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                SetRunning(false);
                _cts?.Dispose();
                _cts = null;
                // BeginInvoke defers Close until this handler has finished. _allowClose is set
                // first so that OnFormClosing lets this second close through without asking again.
                if (_closeWhenDone)
                {
                    _allowClose = true;
                    BeginInvoke(new Action(Close));
                }
            }
        }

        /// <summary>
        /// Runs the same way as StartReadAsync, but first asks for confirmation with No as the
        /// default button. Declining returns before any state changes.
        /// </summary>
        private async Task StartScanAsync()
        {
            if (_running || !EnsureReady())
            {
                return;
            }
            PhysicalDiskInfo disk = _disks[_diskCombo.SelectedIndex];
            DialogResult confirm = MessageBox.Show(this, "坏道扫描会从磁盘 0 号扇区开始，只读扫描整个磁盘。" + Environment.NewLine + Environment.NewLine +
                "大容量硬盘可能需要几分钟到几十分钟，期间请不要断电或拔出磁盘。" + Environment.NewLine +
                "SSD 内部坏块可能被主控重映射，本扫描只能发现系统读取失败的逻辑块。" + Environment.NewLine + Environment.NewLine +
                "确定开始吗？", "坏道扫描", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes)
            {
                return;
            }
            _cts = new CancellationTokenSource();
            _lastReport = null;
            _exportButton.Enabled = false;
            _resultBox.Text = "";
            _progress.Value = 0;
            _phaseLabel.Text = "坏道扫描";
            _speedLabel.Text = "当前速度：—    平均：—";
            _detailLabel.Text = "已扫描：—    用时：—";
            _badLabel.Text = "坏块：0";
            _statusLabel.Text = "正在扫描坏道…";
            SetRunning(true);
            try
            {
                Progress<RawTestProgress> progress = new Progress<RawTestProgress>(OnProgress);
                RawScanResult result = await Task.Run(delegate
                {
                    // Unlike the read, the scan returns a result even when it stops on too many
                    // bad blocks. That case is reported through result.Aborted rather than as an
                    // exception.
                    return RawDiskTester.RunScan(disk, 0L, progress, _cts.Token, 1);
                }, _cts.Token);
                _progress.Value = 1000;
                // An aborted scan still produces a report and enables export. Only cancellation
                // and exceptions skip building the report.
                _phaseLabel.Text = result.Aborted ? "扫描中止" : "扫描完成";
                _statusLabel.Text = result.Aborted ? "扫描中止：连续坏块/坏道过多，请检查硬盘。" : "坏道扫描完成。";
                _lastReport = BuildScanReport(result);
                _resultBox.Text = _lastReport;
                _exportButton.Enabled = true;
            }
            catch (OperationCanceledException)
            {
                _phaseLabel.Text = "已停止";
                _statusLabel.Text = "坏道扫描已停止。";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                SetRunning(false);
                _cts?.Dispose();
                _cts = null;
                if (_closeWhenDone)
                {
                    _allowClose = true;
                    BeginInvoke(new Action(Close));
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread for each report from the worker. Reports that arrive after the
        /// finally block has set _running to false are dropped, so they cannot overwrite the final
        /// labels.
        /// </summary>
        private void OnProgress(RawTestProgress progress)
        {
            if (!_running)
            {
                return;
            }
            if (progress.TotalBytes > 0L)
            {
                // Example: with BytesDone 500,000,000 and TotalBytes 2,000,000,000, the value is
                // 500,000,000 × 1000 / 2,000,000,000 = 250, a quarter of the bar. Clamp keeps the
                // value within range if BytesDone ever exceeds TotalBytes.
                _progress.Value = MathCompat.Clamp((int)(progress.BytesDone * 1000L / progress.TotalBytes), 0, 1000);
            }
            // The phase comes from exact string equality with the worker's message. Any other
            // message, including null, is shown as the read phase.
            string phase = progress.Message == "坏道扫描" ? "坏道扫描" : "整盘顺序读取";
            _phaseLabel.Text = phase;
            _speedLabel.Text = "当前速度：" + Format.Speed(progress.CurrentMBps) + " MB/s    平均：" + Format.Speed(progress.AverageMBps) + " MB/s";
            _detailLabel.Text = "已读取：" + Format.Bytes(progress.BytesDone) + " / " + Format.Bytes(progress.TotalBytes) + "    用时：" + Format.Clock(progress.Elapsed);
            // The bad-block label is updated only during scans. During a read it keeps the dash
            // that StartReadAsync set.
            if (phase == "坏道扫描")
            {
                _badLabel.Text = "坏块：" + progress.BadBlocks;
            }
            // Math.Max(1, total) avoids dividing by zero when TotalBytes is 0. Example: with
            // 500,000,000 of 2,000,000,000 bytes done, this gives 25.0, formatted as "25".
            _statusLabel.Text = phase + "  ·  " + (progress.BytesDone * 100.0 / Math.Max(1L, progress.TotalBytes)).ToString("0") + "%";
        }

        /// <summary>
        /// Sets every enabled state that depends on the run flag in one place. Export is enabled
        /// only when idle and a report exists, which is why callers set _lastReport before calling
        /// this method.
        /// </summary>
        private void SetRunning(bool running)
        {
            _running = running;
            _diskCombo.Enabled = !running;
            _refreshButton.Enabled = !running;
            _readButton.Enabled = !running && _isAdmin && _disks.Count > 0;
            _scanButton.Enabled = !running && _isAdmin && _disks.Count > 0;
            _healthButton.Enabled = !running && _isAdmin && _disks.Count > 0;
            _stopButton.Enabled = running;
            _exportButton.Enabled = !running && _lastReport != null;
        }

        /// <summary>
        /// Shows a message and returns false when the process is not elevated or no disk is
        /// selected. Callers must check _running themselves before calling it.
        /// </summary>
        private bool EnsureReady()
        {
            if (!_isAdmin)
            {
                MessageBox.Show(this, "整盘读取和坏道扫描需要管理员权限。" + Environment.NewLine +
                    "请点击“以管理员身份重启”，或在 PE 下以 SYSTEM 权限运行。", "需要管理员权限", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            if (_disks.Count == 0 || _diskCombo.SelectedIndex < 0)
            {
                MessageBox.Show(this, "请选择物理磁盘。", "整盘读取 / 坏道扫描", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queries health data for the selected disk on the thread pool and shows its life,
        /// temperature and power-on hours.
        /// </summary>
        private async Task ShowHealthAsync()
        {
            if (_running || !EnsureReady())
            {
                return;
            }
            PhysicalDiskInfo disk = _disks[_diskCombo.SelectedIndex];
            _cts = new CancellationTokenSource();
            _lastReport = null;
            _exportButton.Enabled = false;
            _resultBox.Text = "";
            _progress.Value = 0;
            _phaseLabel.Text = "读取 SMART 健康信息";
            _speedLabel.Text = "寿命：—    健康：—";
            _detailLabel.Text = "正在读取硬盘健康数据…";
            _badLabel.Text = "";
            _statusLabel.Text = "正在读取 SMART…";
            SetRunning(true);
            // The token reaches only Task.Run, not StorageHealthReader.Query, so Stop could not
            // interrupt a query that has started. The button is therefore disabled after
            // SetRunning enabled it.
            _stopButton.Enabled = false;
            try
            {
                StorageHealthInfo info = await Task.Run(delegate
                {
                    return StorageHealthReader.Query(disk);
                }, _cts.Token);
                _progress.Value = 1000;
                _lastReport = StorageHealthReport.Build(info);
                _resultBox.Text = _lastReport;
                _phaseLabel.Text = "健康状态：" + info.HealthStatus;
                // LifeUsedPercent is nullable, so the life text is used only when it has a value.
                // Example: 12 gives "寿命已用：12%" followed by the remaining percentage as the reader
                // supplies it.
                _speedLabel.Text = info.LifeUsedPercent.HasValue ? ("寿命已用：" + info.LifeUsedPercent.Value + "%    估算剩余：" + info.LifeRemainingPercent + "%") : "寿命：该盘未提供百分比";
                // Temperature and power-on hours are each optional. When both are missing the
                // detail label is left empty.
                _detailLabel.Text = (info.TemperatureC.HasValue ? ("温度：" + info.TemperatureC.Value.ToString("0.0") + " °C    ") : "") +
                    (info.PowerOnHours.HasValue ? ("通电：" + info.PowerOnHours.Value.ToString("N0") + " 小时") : "");
                _statusLabel.Text = "健康信息读取完成";
                _exportButton.Enabled = true;
            }
            catch (OperationCanceledException)
            {
                _phaseLabel.Text = "已停止";
                _statusLabel.Text = "健康信息读取已停止。";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                SetRunning(false);
                _cts?.Dispose();
                _cts = null;
                if (_closeWhenDone)
                {
                    _allowClose = true;
                    BeginInvoke(new Action(Close));
                }
            }
        }

        /// <summary>
        /// Only requests cancellation. The labels and buttons reset later, in the running method's
        /// finally block, once the worker has given up. Disabling Stop prevents repeated requests.
        /// </summary>
        private void StopTest()
        {
            if (!_running)
            {
                return;
            }
            _stopButton.Enabled = false;
            _statusLabel.Text = "正在停止…";
            _cts?.Cancel();
        }

        /// <summary>
        /// Saves _lastReport as a UTF-8 text file. The outer catch handles a save dialog that
        /// throws, and in that case the report is written to the current directory under the
        /// default name.
        /// </summary>
        private void ExportReport()
        {
            if (string.IsNullOrWhiteSpace(_lastReport))
            {
                return;
            }
            // The timestamp has one-second resolution, so two exports in the same second get the
            // same default name. OverwritePrompt then asks before replacing the file.
            string fileName = "整盘测速报告_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
            try
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "保存整盘报告";
                    dialog.Filter = "文本报告 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                    dialog.FileName = fileName;
                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    dialog.OverwritePrompt = true;
                    dialog.AddExtension = true;
                    dialog.DefaultExt = "txt";
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    // The UTF8Encoding(true) argument writes a byte-order mark. This lets editors
                    // detect UTF-8 for the Chinese text. A failed write is reported here: the
                    // fallback below is only for a save dialog that cannot be shown.
                    try
                    {
                        File.WriteAllText(dialog.FileName, _lastReport, new UTF8Encoding(true));
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "保存报告失败：" + Environment.NewLine + ex.Message, "整盘读取 / 坏道扫描", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    MessageBox.Show(this, "报告已保存：" + Environment.NewLine + dialog.FileName, "整盘读取 / 坏道扫描", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch
            {
                string fallback = Path.Combine(Environment.CurrentDirectory, fileName);
                try
                {
                    File.WriteAllText(fallback, _lastReport, new UTF8Encoding(true));
                    MessageBox.Show(this, "保存对话框不可用，报告已保存到：" + Environment.NewLine + fallback, "整盘读取 / 坏道扫描", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "保存报告失败：" + Environment.NewLine + ex.Message, "整盘读取 / 坏道扫描", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// With UseShellExecute and the "runas" verb, Windows shows an elevation prompt for a new
        /// copy of this executable. If the prompt is declined or the start fails, Process.Start
        /// throws and this form stays open. Close only closes this form.
        /// </summary>
        private void RestartAsAdministrator()
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = Application.ExecutablePath;
                info.UseShellExecute = true;
                info.Verb = "runas";
                Process.Start(info);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法以管理员身份重启：" + Environment.NewLine + ex.Message, "整盘读取 / 坏道扫描", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Shared by all three operations for unexpected exceptions. It sets the phase and status
        /// text and shows the message. SetRunning in the caller's finally block restores the
        /// buttons afterwards.
        /// </summary>
        private void ShowError(Exception exception)
        {
            _phaseLabel.Text = "失败";
            _statusLabel.Text = "操作失败：" + exception.Message;
            MessageBox.Show(this, "操作失败：" + Environment.NewLine + Environment.NewLine + exception.Message, "整盘读取 / 坏道扫描", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// A pure formatter with no form state. Its output becomes both the result box text and the
        /// export content.
        /// </summary>
        private static string BuildReadReport(RawReadResult result)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("整盘顺序读取测速（只读）");
            builder.AppendLine("============================================================");
            builder.AppendLine("磁盘：" + result.Disk.Number + "  " + result.Disk.MediaText);
            builder.AppendLine("容量：" + Format.Bytes(result.Disk.Size));
            builder.AppendLine("扇区：" + result.Disk.BytesPerSector + " B");
            builder.AppendLine("读取范围：从偏移 0 到磁盘末尾");
            builder.AppendLine("I/O 模式：" + (result.Direct ? "直通 I/O（NO_BUFFERING）" : "系统缓存模式"));
            builder.AppendLine();
            builder.AppendLine("读取数据量：" + Format.Bytes(result.Bytes));
            builder.AppendLine("平均速度：" + Format.Speed(result.AverageMBps) + " MB/s");
            builder.AppendLine("峰值速度：" + Format.Speed(result.PeakMBps) + " MB/s");
            builder.AppendLine("最低速度：" + Format.Speed(result.MinimumMBps) + " MB/s");
            builder.AppendLine("总用时：" + Format.Duration(result.Elapsed));
            builder.AppendLine();
            builder.AppendLine("说明：本操作只读取整盘，不写入任何数据。");
            builder.AppendLine("SSD 内部坏块可能被主控重映射，整盘扫描只能发现系统读取失败的逻辑块。");
            return builder.ToString();
        }

        private static string BuildScanReport(RawScanResult result)
        {
            // IsSsd is a nullable bool. False gives the hard-disk term 坏道, true gives the SSD term
            // 坏块, and null, meaning unknown, uses both terms joined with a slash.
            string noun = result.Disk.IsSsd == false ? "坏道" : (result.Disk.IsSsd == true ? "坏块" : "坏块/坏道");
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("整盘" + noun + "扫描（只读）");
            builder.AppendLine("============================================================");
            builder.AppendLine("磁盘：" + result.Disk.Number + "  " + result.Disk.MediaText);
            builder.AppendLine("容量：" + Format.Bytes(result.Disk.Size));
            builder.AppendLine("扇区：" + result.Disk.BytesPerSector + " B");
            builder.AppendLine("扫描范围：从偏移 0 到磁盘末尾（按 1 MB 块读取）");
            builder.AppendLine("I/O 模式：" + (result.Direct ? "直通 I/O（NO_BUFFERING）" : "系统缓存模式"));
            builder.AppendLine();
            builder.AppendLine("已扫描：" + Format.Bytes(result.Bytes));
            builder.AppendLine(noun + "数：" + result.BadBlocks);
            builder.AppendLine("瞬时读取错误：" + result.TransientErrors);
            builder.AppendLine("扫描速度：" + Format.Speed(result.AverageMBps) + " MB/s");
            builder.AppendLine("总用时：" + Format.Duration(result.Elapsed));
            builder.AppendLine(result.Aborted ? "状态：扫描中止（连续" + noun + "过多）" : "状态：扫描完成");
            // The choice between the list and the no-failures message depends only on
            // BadBlockList. BadBlocks is used just for the count line and the remaining count.
            if (result.BadBlockList.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine(noun + "列表（最多显示 100 个）：");
                // At most 100 entries are listed. The remaining count below is BadBlocks minus the
                // entries shown, because the list may hold fewer or more entries than are shown.
                foreach (BadBlockInfo block in result.BadBlockList.Take(100))
                {
                    // Each offset is printed in decimal and in uppercase hexadecimal, followed by
                    // its LBA, block size and error text.
                    builder.AppendLine("  偏移 " + block.Offset + " (0x" + block.Offset.ToString("X") + ")  LBA " + block.Lba + "  " + block.Size + " B  " + block.Error);
                }
                if (result.BadBlocks > Math.Min(result.BadBlockList.Count, 100))
                {
                    // Example: with BadBlocks at 130 and 130 entries in the list, 100 lines are
                    // shown and this line reports the remaining 30.
                    builder.AppendLine("  ... 其余 " + (result.BadBlocks - Math.Min(result.BadBlockList.Count, 100)) + " 个未显示");
                }
            }
            else
            {
                builder.AppendLine();
                builder.AppendLine("未发现读取失败的块。");
            }
            builder.AppendLine();
            builder.AppendLine("说明：本扫描只读，不写盘；SSD 内部坏块可能被主控重映射，");
            builder.AppendLine("本结果只反映操作系统读取失败的逻辑坏块，健康状态请结合 SMART 判断。");
            return builder.ToString();
        }

        /// <summary>
        /// While a run is active, the first close is cancelled. It only sets _closeWhenDone and
        /// cancels the token. The finally blocks of the read, scan and health methods then set
        /// _allowClose and close again, and this handler returns early on that second pass without
        /// asking.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // The second close, triggered from a finally block with _allowClose set, and any close
            // while idle go through without a question.
            if (_allowClose || !_running)
            {
                return;
            }
            // No is the default button, so pressing Enter keeps the window and the run.
            DialogResult confirm = MessageBox.Show(this, "整盘操作正在进行，退出会停止读取。" + Environment.NewLine + "确定退出吗？", "整盘读取 / 坏道扫描", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // The close is cancelled even after "Yes", so the window stays until the worker has
            // stopped and the UI state has been reset. A run that ended while the question was open
            // has already passed its finally block, so the window closes now.
            e.Cancel = _running;
            // The finally block of the running operation reads this flag after the worker stops,
            // then closes the window.
            _closeWhenDone = true;
            _stopButton.Enabled = false;
            _statusLabel.Text = "正在停止…";
            // Cancelling the token makes the worker stop and the await throw. The finally block
            // then resets the UI and performs the deferred close.
            _cts?.Cancel();
        }
    }
}
