/*
 * Hosts the main window of the file benchmark. The user picks a volume, test mode, data size and
 * block size, and BenchmarkEngine runs on a worker thread. LoadDisks fills _disks from
 * DiskInventory and the disk combo in the same order. StartTestAsync resolves a writable folder,
 * builds BenchmarkOptions and awaits the engine, while OnProgress updates the labels on the UI
 * thread. The Stop button and a confirmed window close both cancel through _cts. The run's finally
 * block restores the controls and closes the window when a close was asked for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DiskSpeedTest.Benchmark;

namespace DiskSpeedTest
{
    /// <summary>
    /// The main window runs the file benchmark on one drive and opens the whole-disk window. One
    /// run at a time, guarded by _running, which is changed only through SetRunning. The last
    /// finished report is kept in _lastReport for export.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Test sizes offered; 1 GB, the engine's default, is selected first.
        /// </summary>
        private static readonly long[] Sizes = { 64L << 20, 256L << 20, 1L << 30, 4L << 30 };
        /// <summary>
        /// Sequential block sizes, all whole 4 KB units as the engine requires; 1 MB, the engine's
        /// default, comes first.
        /// </summary>
        private static readonly int[] BlockSizes = { 1 << 20, 4 << 20, 128 << 10, 4 << 10 };
        /// <summary>
        /// Rebuilt by LoadDisks and always in the same order as _diskCombo's items.
        /// </summary>
        private readonly List<DiskInfo> _disks;
        private readonly Font _uiFont;
        private readonly Font _titleFont;
        private readonly Font _numberFont;
        private ComboBox _diskCombo;
        private ComboBox _modeCombo;
        private ComboBox _sizeCombo;
        private ComboBox _blockCombo;
        private Label _diskInfoLabel;
        private Button _refreshButton;
        private Button _startButton;
        private Button _stopButton;
        private Button _exportButton;
        private Button _wholeDiskButton;
        private ProgressBar _progress;
        private Label _phaseLabel;
        private Label _speedLabel;
        private Label _detailLabel;
        private Label _statusLabel;
        private TextBox _resultBox;
        private bool _running;
        /// <summary>
        /// Set when the user confirms a close during a run. The run's finally block reads it and
        /// then sets _allowClose so its own deferred Close passes OnFormClosing.
        /// </summary>
        private bool _closeWhenDone;
        private bool _allowClose;
        /// <summary>
        /// Created for each run and disposed in that run's finally block. It is null between runs,
        /// hence the null-conditional calls in the stop paths.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Cleared at the start of every run and set only on success, so export is offered only for
        /// the latest completed run.
        /// </summary>
        private string _lastReport;

        public MainForm()
        {
            Text = "硬盘测试工具";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 700);
            MinimumSize = new Size(840, 660);
            // The form owns these fonts and disposes them in Dispose.
            _uiFont = Theme.UiFont(9F);
            _titleFont = Theme.UiFont(17F, FontStyle.Bold);
            _numberFont = Theme.NumberFont(20F);
            Font = _uiFont;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            _disks = new List<DiskInfo>();
            // BuildUi must run first, because LoadDisks writes to the combo, labels and start
            // button it creates.
            BuildUi();
            LoadDisks();
        }

        /// <summary>
        /// Runs once from the constructor. Each builder stores the controls that other methods
        /// later read into fields.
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
            // A fixed header on top, a fixed status bar at the bottom, and the content taking
            // whatever height remains.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            root.Controls.Add(BuildHeader(), 0, 0);
            root.Controls.Add(BuildContent(), 0, 1);
            root.Controls.Add(BuildStatusBar(), 0, 2);
            Controls.Add(root);
        }

        private Control BuildHeader()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            Label title = new Label();
            title.AutoSize = true;
            title.Text = "硬盘测试工具";
            title.Font = _titleFont;
            title.ForeColor = Theme.Accent;
            title.Location = new Point(16, 7);
            panel.Controls.Add(title);
            Label subtitle = new Label();
            subtitle.AutoSize = true;
            subtitle.Text = "在所选磁盘上写入临时测试文件并测速，测试结束后自动删除。";
            subtitle.ForeColor = Theme.TextSecondary;
            subtitle.Location = new Point(18, 39);
            panel.Controls.Add(subtitle);
            return panel;
        }

        private Control BuildContent()
        {
            TableLayoutPanel content = new TableLayoutPanel();
            content.Dock = DockStyle.Fill;
            content.ColumnCount = 1;
            content.RowCount = 4;
            content.Padding = new Padding(12, 4, 12, 8);
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Settings, buttons and progress get fixed heights, so only the results box grows with
            // the window.
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 186F));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 160F));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            content.Controls.Add(BuildSettingsGroup(), 0, 0);
            content.Controls.Add(BuildButtonsGroup(), 0, 1);
            content.Controls.Add(BuildProgressGroup(), 0, 2);
            content.Controls.Add(BuildResultGroup(), 0, 3);
            return content;
        }

        private Control BuildSettingsGroup()
        {
            GroupBox group = new GroupBox();
            group.Text = "测试设置";
            group.Dock = DockStyle.Fill;
            group.ForeColor = Theme.Text;
            group.Padding = new Padding(10);

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 3;
            grid.RowCount = 5;
            grid.Margin = Padding.Empty;
            grid.Padding = Padding.Empty;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));

            _diskCombo = new ComboBox();
            _refreshButton = new Button();
            _refreshButton.Text = "刷新";
            _refreshButton.Dock = DockStyle.Fill;
            _refreshButton.FlatStyle = FlatStyle.Flat;
            _refreshButton.BackColor = Theme.Surface;
            _refreshButton.Margin = new Padding(2, 2, 2, 2);
            _diskInfoLabel = new Label();
            _diskInfoLabel.Dock = DockStyle.Fill;
            _diskInfoLabel.TextAlign = ContentAlignment.MiddleLeft;
            _diskInfoLabel.AutoEllipsis = true;
            _diskInfoLabel.ForeColor = Theme.TextSecondary;
            _diskInfoLabel.Text = "正在读取磁盘列表…";
            _modeCombo = new ComboBox();
            foreach (TestModeInfo mode in TestModes.All)
            {
                _modeCombo.Items.Add(mode.Name);
            }
            _sizeCombo = new ComboBox();
            foreach (long size in Sizes)
            {
                _sizeCombo.Items.Add(Format.Bytes(size));
            }
            _blockCombo = new ComboBox();
            foreach (int block in BlockSizes)
            {
                _blockCombo.Items.Add(Format.Bytes(block));
            }

            // Parallel arrays, one grid row per pair. The empty name gives the disk detail label a
            // row under the combo without a caption.
            string[] names = { "磁盘", "", "测试模式", "测试数据量", "块大小" };
            Control[] fields = { _diskCombo, _diskInfoLabel, _modeCombo, _sizeCombo, _blockCombo };
            for (int row = 0; row < names.Length; row++)
            {
                Label name = new Label();
                name.Text = names[row];
                name.Dock = DockStyle.Fill;
                name.TextAlign = ContentAlignment.MiddleLeft;
                grid.Controls.Add(name, 0, row);
                // Only the combo boxes get the list styling; the info label keeps its own.
                ComboBox combo = fields[row] as ComboBox;
                if (combo != null)
                {
                    combo.Dock = DockStyle.Fill;
                    // DropDownList blocks typed text, so SelectedIndex always points into the
                    // array the items were built from.
                    combo.DropDownStyle = ComboBoxStyle.DropDownList;
                    combo.FlatStyle = FlatStyle.Flat;
                    combo.BackColor = Theme.Surface;
                    combo.ForeColor = Theme.Text;
                    combo.Margin = new Padding(2, 3, 4, 3);
                }
                grid.Controls.Add(fields[row], 1, row);
                // Row 0 spans one column to leave column 2 for the refresh button; every other
                // field spans columns 1 and 2.
                grid.SetColumnSpan(fields[row], row == 0 ? 1 : 2);
            }
            grid.Controls.Add(_refreshButton, 2, 0);
            _modeCombo.SelectedIndex = 0;
            // Chosen by value, not position, so reordering Sizes keeps 1 GB as the default.
            _sizeCombo.SelectedIndex = Array.IndexOf(Sizes, 1L << 30);
            _blockCombo.SelectedIndex = 0;
            group.Controls.Add(grid);

            _diskCombo.SelectedIndexChanged += delegate (object sender, EventArgs e)
            {
                UpdateDiskInfo();
            };
            _refreshButton.Click += delegate (object sender, EventArgs e)
            {
                LoadDisks();
            };
            return group;
        }

        private Control BuildButtonsGroup()
        {
            GroupBox group = new GroupBox();
            group.Text = "操作";
            group.Dock = DockStyle.Fill;
            group.ForeColor = Theme.Text;
            group.Padding = new Padding(10);

            FlowLayoutPanel row = new FlowLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.FlowDirection = FlowDirection.LeftToRight;
            row.WrapContents = false;
            row.Padding = new Padding(0, 4, 0, 0);

            _startButton = new Button();
            _startButton.Text = "开始测试";
            _startButton.Width = 130;
            _startButton.Height = 34;
            _startButton.FlatStyle = FlatStyle.Flat;
            _startButton.BackColor = Theme.Accent;
            _startButton.ForeColor = Theme.AccentText;
            _startButton.Margin = new Padding(0, 0, 8, 0);
            _stopButton = new Button();
            _stopButton.Text = "停止";
            _stopButton.Width = 90;
            _stopButton.Height = 34;
            _stopButton.FlatStyle = FlatStyle.Flat;
            _stopButton.ForeColor = Theme.Danger;
            _stopButton.Enabled = false;
            _stopButton.Margin = new Padding(0, 0, 8, 0);
            _exportButton = new Button();
            _exportButton.Text = "导出报告";
            _exportButton.Width = 110;
            _exportButton.Height = 34;
            _exportButton.FlatStyle = FlatStyle.Flat;
            _exportButton.Enabled = false;
            _exportButton.Margin = new Padding(0, 0, 8, 0);
            _wholeDiskButton = new Button();
            _wholeDiskButton.Text = "整盘读取 / 坏道扫描";
            _wholeDiskButton.Width = 170;
            _wholeDiskButton.Height = 34;
            _wholeDiskButton.FlatStyle = FlatStyle.Flat;
            _wholeDiskButton.Margin = new Padding(0, 0, 8, 0);

            row.Controls.Add(_startButton);
            row.Controls.Add(_stopButton);
            row.Controls.Add(_exportButton);
            row.Controls.Add(_wholeDiskButton);
            group.Controls.Add(row);

            _startButton.Click += async delegate (object sender, EventArgs e)
            {
                // The handler returns to the message loop at the await, so the window keeps
                // responding while the run goes on.
                await StartTestAsync();
            };
            _stopButton.Click += delegate (object sender, EventArgs e)
            {
                StopTest();
            };
            _exportButton.Click += delegate (object sender, EventArgs e)
            {
                ExportReport();
            };
            _wholeDiskButton.Click += delegate (object sender, EventArgs e)
            {
                // The whole-disk window is modal, so it never runs beside a benchmark of this window.
                using (WholeDiskForm form = new WholeDiskForm())
                {
                    // ShowDialog blocks here until the window closes. A form shown this way is not
                    // disposed on close, hence the using block.
                    form.ShowDialog(this);
                }
            };
            // Attached here, as in WholeDiskForm, so this builder must run only once.
            FormClosing += OnFormClosing;
            return group;
        }

        private Control BuildProgressGroup()
        {
            GroupBox group = new GroupBox();
            group.Text = "进度";
            group.Dock = DockStyle.Fill;
            group.ForeColor = Theme.Text;
            group.Padding = new Padding(10);

            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            panel.RowCount = 4;
            panel.Margin = Padding.Empty;
            panel.Padding = Padding.Empty;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _phaseLabel = new Label();
            _phaseLabel.Dock = DockStyle.Fill;
            _phaseLabel.Text = "就绪";
            _phaseLabel.TextAlign = ContentAlignment.MiddleLeft;
            _speedLabel = new Label();
            _speedLabel.Dock = DockStyle.Fill;
            _speedLabel.Text = "— MB/s";
            _speedLabel.Font = _numberFont;
            _speedLabel.ForeColor = Theme.Accent;
            _speedLabel.TextAlign = ContentAlignment.MiddleLeft;
            _detailLabel = new Label();
            _detailLabel.Dock = DockStyle.Fill;
            _detailLabel.Text = "已完成：—    总用时：—";
            _detailLabel.ForeColor = Theme.TextSecondary;
            _detailLabel.TextAlign = ContentAlignment.MiddleLeft;
            _progress = new ProgressBar();
            _progress.Dock = DockStyle.Fill;
            _progress.Minimum = 0;
            // 1000 is the full scale, as in WholeDiskForm: 0.1% steps of Fraction.
            _progress.Maximum = 1000;
            _progress.Value = 0;
            _progress.Margin = new Padding(0, 6, 0, 2);

            panel.Controls.Add(_phaseLabel, 0, 0);
            panel.Controls.Add(_speedLabel, 0, 1);
            panel.Controls.Add(_detailLabel, 0, 2);
            panel.Controls.Add(_progress, 0, 3);
            group.Controls.Add(panel);
            return group;
        }

        private Control BuildResultGroup()
        {
            GroupBox group = new GroupBox();
            group.Text = "结果";
            group.Dock = DockStyle.Fill;
            group.ForeColor = Theme.Text;
            group.Padding = new Padding(10);
            _resultBox = new TextBox();
            _resultBox.Dock = DockStyle.Fill;
            _resultBox.Multiline = true;
            _resultBox.ReadOnly = true;
            _resultBox.ScrollBars = ScrollBars.Both;
            _resultBox.WordWrap = false;
            _resultBox.BackColor = Theme.Surface;
            _resultBox.ForeColor = Theme.Text;
            _resultBox.BorderStyle = BorderStyle.FixedSingle;
            _resultBox.Text = "选择磁盘、测试模式和数据量后，点击“开始测试”。" + Environment.NewLine +
                "测试文件写在所选磁盘的临时目录中，测试结束或停止后自动删除。" + Environment.NewLine;
            // Mono lays out a text box docked straight into a GroupBox one line high; a panel
            // between them keeps it filling the group on every runtime.
            Panel holder = new Panel();
            holder.Dock = DockStyle.Fill;
            holder.Controls.Add(_resultBox);
            group.Controls.Add(holder);
            return group;
        }

        private Control BuildStatusBar()
        {
            _statusLabel = new Label();
            _statusLabel.Dock = DockStyle.Fill;
            _statusLabel.BorderStyle = BorderStyle.FixedSingle;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _statusLabel.Padding = new Padding(8, 0, 0, 0);
            _statusLabel.BackColor = Theme.Surface;
            _statusLabel.ForeColor = Theme.TextSecondary;
            _statusLabel.Text = "就绪";
            return _statusLabel;
        }

        /// <summary>
        /// Refused while a run is active, so the selection stays the drive under test. Combo items
        /// follow _disks, so SelectedIndex indexes _disks directly.
        /// </summary>
        private void LoadDisks()
        {
            if (_running)
            {
                return;
            }
            // Cleared before the query, so a failing query leaves an empty list and a disabled
            // Start button rather than stale entries.
            _disks.Clear();
            try
            {
                _disks.AddRange(DiskInventory.GetDisks());
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "读取磁盘列表失败：" + Environment.NewLine + Environment.NewLine + ex.Message, "硬盘测试工具", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            _diskCombo.Items.Clear();
            foreach (DiskInfo disk in _disks)
            {
                _diskCombo.Items.Add(disk.DisplayName);
            }
            _startButton.Enabled = _disks.Count > 0;
            if (_disks.Count == 0)
            {
                _diskInfoLabel.Text = "未找到可测试的磁盘。";
                _statusLabel.Text = "未找到可测试的磁盘。";
            }
            else
            {
                _diskCombo.SelectedIndex = 0;
                UpdateDiskInfo();
            }
        }

        private void UpdateDiskInfo()
        {
            int index = _diskCombo.SelectedIndex;
            // Guards the -1 index left by Items.Clear while the list is rebuilt.
            if (index < 0 || index >= _disks.Count)
            {
                return;
            }
            DiskInfo disk = _disks[index];
            _diskInfoLabel.Text = disk.MediaText + "  ·  " + disk.FilesystemText + "  ·  可用 " + Format.Bytes(disk.FreeBytes);
            _statusLabel.Text = "已选择 " + disk.Letter + "，测试目录：" + disk.TestDirectory;
        }

        private async Task StartTestAsync()
        {
            // Ignores a second click during a run and an empty or out-of-range selection.
            if (_running || _diskCombo.SelectedIndex < 0 || _diskCombo.SelectedIndex >= _disks.Count)
            {
                return;
            }
            DiskInfo disk = _disks[_diskCombo.SelectedIndex];
            // Mode, size and block items were added in the same order as TestModes.All, Sizes and
            // BlockSizes, so each SelectedIndex indexes its array directly.
            TestMode mode = TestModes.All[_modeCombo.SelectedIndex].Mode;
            long size = Sizes[_sizeCombo.SelectedIndex];
            bool fallback;
            string reason;
            // The disk's default folder goes in as preferred, so fallback is true only when
            // another folder on that drive had to be used. On null, reason lists every folder that
            // failed.
            string directory = TestDirectoryResolver.Resolve(disk, disk.TestDirectory, out fallback, out reason);
            if (directory == null)
            {
                _statusLabel.Text = "没有可写入的测试目录。";
                MessageBox.Show(this, "所选磁盘上没有可写入的测试目录：" + Environment.NewLine + Environment.NewLine + reason, "硬盘测试工具", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // A new name each run, so the engine never meets a file of the user's or of an earlier run.
            string path = Path.Combine(directory, "DiskSpeedTest_" + Guid.NewGuid().ToString("N") + ".tmp");
            // BlockSize comes straight from BlockSizes, so it is always one of the whole-4 KB
            // values listed there.
            BenchmarkOptions options = new BenchmarkOptions();
            options.DriveRoot = disk.Root;
            options.TestPath = path;
            options.TestSizeBytes = size;
            options.BlockSize = BlockSizes[_blockCombo.SelectedIndex];
            options.Mode = mode;
            // The token goes to both Task.Run and the engine. A stop that comes before the worker
            // starts therefore also surfaces as OperationCanceledException.
            _cts = new CancellationTokenSource();
            // Cleared before SetRunning, so export stays off during the run and afterwards too if
            // the run fails or stops.
            _lastReport = null;
            _resultBox.Text = "";
            _progress.Value = 0;
            _phaseLabel.Text = TestModes.NameOf(mode);
            _speedLabel.Text = "— MB/s";
            _detailLabel.Text = "已完成：—    总用时：—";
            _statusLabel.Text = fallback ? "默认测试目录不可用，已改用：" + directory : "正在测试：" + path;
            // Must come before the worker starts, because OnProgress drops every report while
            // _running is false.
            SetRunning(true);
            try
            {
                // Created on the UI thread, so reports are posted back to it and OnProgress may
                // touch controls.
                Progress<BenchmarkProgress> progress = new Progress<BenchmarkProgress>(OnProgress);
                BenchmarkResult result = await Task.Run(delegate
                {
                    return new BenchmarkEngine().Run(options, progress, _cts.Token);
                }, _cts.Token);
                // OnProgress does not move the bar during cleanup and completion, so it is filled
                // here.
                _progress.Value = 1000;
                _phaseLabel.Text = "测试完成";
                _statusLabel.Text = "测试完成";
                _lastReport = ReportBuilder.Build(result, disk);
                _resultBox.Text = _lastReport;
            }
            catch (OperationCanceledException)
            {
                // The engine deletes its file on every exit path, a stop included.
                _phaseLabel.Text = "已停止";
                // Reached both for a Stop click and for a close confirmed during the run.
                _statusLabel.Text = "测试已停止，临时文件已删除。";
            }
            catch (Exception ex)
            {
                _phaseLabel.Text = "失败";
                // The red stays until the next run's first progress report resets the color.
                _phaseLabel.ForeColor = Theme.Danger;
                _statusLabel.Text = "测试失败：" + ex.Message;
                // The log records the disk, mode name, size and test file path. A null path means
                // the log could not be written, and the message says so.
                string logPath = TestLog.Write(ex, disk, TestModes.NameOf(mode), size, path);
                DialogResult open = MessageBox.Show(this, "测试失败：" + Environment.NewLine + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine +
                    "错误日志：" + (logPath ?? "写入失败") + Environment.NewLine + "是否打开错误日志？", "硬盘测试工具", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                // The log is opened only when it exists and the user chose Yes.
                if (open == DialogResult.Yes && logPath != null)
                {
                    TestLog.Open(logPath);
                }
            }
            finally
            {
                // Runs on every outcome, so the controls always come back and export sees a
                // _lastReport set by a successful run.
                SetRunning(false);
                _cts?.Dispose();
                _cts = null;
                if (_closeWhenDone)
                {
                    _allowClose = true;
                    // Queued to the message loop rather than called directly, so Close runs after
                    // this method has returned. _allowClose lets it through OnFormClosing.
                    BeginInvoke(new Action(Close));
                }
            }
        }

        /// <summary>
        /// Progress&lt;T&gt; posts reports to the UI thread, so one can arrive after the run ended;
        /// returning here keeps it from overwriting the final labels.
        /// </summary>
        private void OnProgress(BenchmarkProgress progress)
        {
            if (!_running)
            {
                return;
            }
            // Resets the red left by a failed earlier run.
            _phaseLabel.ForeColor = Theme.Text;
            // Example: phase index 2 with PhaseCount 5 gives a "2/5" stage prefix. A PhaseCount of
            // 0 drops the prefix.
            _phaseLabel.Text = (progress.PhaseCount > 0 ? "阶段 " + progress.PhaseIndex + "/" + progress.PhaseCount + "：" : "") +
                PhaseNames.Get(progress.Phase) + "  ·  " + progress.Message;
            // Cleanup and completion carry no figures, so the last measured ones stay on screen.
            if (progress.Phase == BenchPhase.Cleanup || progress.Phase == BenchPhase.Completed)
            {
                return;
            }
            // Fraction is scaled to the 0–1000 bar; for example, 0.4567 gives 456. The clamp keeps
            // rounding or overshoot inside the bar's range.
            _progress.Value = MathCompat.Clamp((int)(progress.Fraction * 1000), 0, 1000);
            _speedLabel.Text = Format.Speed(progress.CurrentMBps) + " MB/s";
            // Random phases have no byte target, so they show IOPS and latency instead.
            _detailLabel.Text = (PhaseNames.IsRandom(progress.Phase)
                ? "IOPS：" + progress.Iops.ToString("N0") + "    延迟：" + progress.LatencyMs.ToString("0.000") + " ms"
                : "已完成：" + Format.Bytes(progress.BytesDone) + " / " + Format.Bytes(progress.TotalBytes)) +
                "    总用时：" + Format.Clock(progress.OverallElapsed);
            // Each finished phase appends its own line, so the box fills during the run. The full
            // report replaces these lines on success.
            if (progress.CompletedResult != null)
            {
                _resultBox.AppendText(ReportBuilder.PhaseLine(progress.CompletedResult) + Environment.NewLine);
            }
        }

        /// <summary>
        /// The single place that derives button state, as in WholeDiskForm.
        /// </summary>
        private void SetRunning(bool running)
        {
            _running = running;
            _diskCombo.Enabled = !running;
            _modeCombo.Enabled = !running;
            _sizeCombo.Enabled = !running;
            _blockCombo.Enabled = !running;
            _refreshButton.Enabled = !running;
            // Start also needs at least one disk, matching LoadDisks.
            _startButton.Enabled = !running && _disks.Count > 0;
            _wholeDiskButton.Enabled = !running;
            _stopButton.Enabled = running;
            // Export needs a finished report, so it stays off after a failure or a stop.
            _exportButton.Enabled = !running && _lastReport != null;
        }

        private void StopTest()
        {
            if (!_running)
            {
                return;
            }
            // Disabled at once so repeated clicks do nothing. SetRunning(false) in the run's
            // finally block keeps it disabled afterwards.
            _stopButton.Enabled = false;
            _statusLabel.Text = "正在停止…";
            // Only requests cancellation. The run stops at the engine's next check, and
            // StartTestAsync's catch reports the stop.
            _cts?.Cancel();
        }

        /// <summary>
        /// Saved as the whole-disk window saves its report: UTF-8 with a byte-order mark, and the
        /// current folder when no save dialog can be shown.
        /// </summary>
        private void ExportReport()
        {
            if (string.IsNullOrWhiteSpace(_lastReport))
            {
                return;
            }
            // The timestamp keeps successive exports from proposing the same file name.
            string fileName = "硬盘测速报告_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
            string path;
            try
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "保存测速报告";
                    dialog.Filter = "文本报告 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                    dialog.FileName = fileName;
                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    dialog.OverwritePrompt = true;
                    dialog.DefaultExt = "txt";
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    path = dialog.FileName;
                }
            }
            catch
            {
                // A cancelled dialog has already returned above; only an exception from the dialog
                // reaches this fallback, which writes without asking.
                path = Path.Combine(Environment.CurrentDirectory, fileName);
            }
            try
            {
                File.WriteAllText(path, _lastReport, new UTF8Encoding(true));
                MessageBox.Show(this, "报告已保存：" + Environment.NewLine + path, "硬盘测试工具", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存报告失败：" + Environment.NewLine + ex.Message, "硬盘测试工具", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// As in WholeDiskForm: a close during a run only stops it, and the run's finally block
        /// closes the window once the engine has deleted its file.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // _allowClose is set only for the deferred close after a run, so that close and any
            // close while idle pass straight through.
            if (_allowClose || !_running)
            {
                return;
            }
            DialogResult confirm = MessageBox.Show(this, "测试正在进行，退出会停止测试。" + Environment.NewLine + "确定退出吗？", "硬盘测试工具", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            // Cancelled even on Yes, so the window stays open until the engine has stopped and
            // removed its file.
            e.Cancel = true;
            if (confirm != DialogResult.Yes)
            {
                return;
            }
            // Same steps as StopTest, plus the flag the run's finally block checks before closing
            // the window.
            _closeWhenDone = true;
            _stopButton.Enabled = false;
            _statusLabel.Text = "正在停止…";
            _cts?.Cancel();
        }

        protected override void Dispose(bool disposing)
        {
            // base.Dispose runs first, so the child controls that use these fonts are disposed
            // before the fonts themselves.
            base.Dispose(disposing);
            if (disposing)
            {
                _uiFont.Dispose();
                _titleFont.Dispose();
                _numberFont.Dispose();
            }
        }
    }
}
