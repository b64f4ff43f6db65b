/*
 * Builds a Windows Forms front end that talks Modbus RTU to one slave over a SerialPort and logs
 * every frame it sends and receives. Button handlers validate the input and queue CommCmd objects.
 * A single background thread (CommLoop) drains that queue, runs reads, writes and a timed poll,
 * and also reads the 03 parameter block and the 01/02 bit blocks when the two toolbar check boxes
 * are on. Relay toggles and the Calib* helpers bypass the queue and run on the caller's thread
 * instead. spLock keeps each request/response exchange whole, and grid and log updates are passed
 * back to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace WelvoNex
{
    /// <summary>
    /// 大棚主板 Modbus RTU 调试工具 主界面
    /// </summary>
    internal class MainForm : Form
    {
        private const string BRAND = "北京昆仑志成";
        private const string APP_TITLE = "大棚主板 Modbus RTU 调试工具";
        private const string VERSION = "V1.0";

        // 功能码名称
        /// <summary>
        /// Standard Modbus function codes. The write codes 0x0F and 0x10 match the decimal labels
        /// "15" and "16" in the write combo box, so FcFromText's decimal parse gives the right
        /// code.
        /// </summary>
        private const int FC_READ_COILS = 0x01;
        private const int FC_READ_DISCRETE = 0x02;
        private const int FC_READ_HOLDING = 0x03;
        private const int FC_READ_INPUT = 0x04;
        private const int FC_WRITE_COIL = 0x05;
        private const int FC_WRITE_REG = 0x06;
        private const int FC_WRITE_MULTI_COILS = 0x0F;
        private const int FC_WRITE_MULTI_REGS = 0x10;

        // 主板 ModbusRTU 寄存器定义：01/02 区各 8 路位，03 区辅助参数共 17 个
        private const int BIT_QTY = 8;
        /// <summary>
        /// The 03 parameter block is always read from register 0, 17 registers long, which is one
        /// register per AuxChanNames entry.
        /// </summary>
        private const int AUX_START = 0x0000;
        private const int AUX_QTY = 17;

        // 配色
        /// <summary>
        /// These colours are used for log lines, buttons and headers. C_BRAND marks TX lines and
        /// active relays, C_GREEN marks RX lines, C_RED marks errors and C_TEAL marks successes.
        /// </summary>
        private static readonly Color C_BRAND = Color.FromArgb(16, 102, 58);   // 昆仑志成绿（深绿）
        private static readonly Color C_GREEN = Color.FromArgb(62, 132, 66);  // 浅绿
        private static readonly Color C_RED = Color.FromArgb(198, 40, 40);
        private static readonly Color C_TEAL = Color.FromArgb(0, 110, 60);

        // 通道中文名（已知地址映射）
        private static readonly string[] ChanNames = {
            "ch0","ch1","ch2","ch3","ch4","ch5","ch6","ch7 / 电源电压",
            "温度","湿度","照度高","照度低","大气压力",
            "二氧化碳","翻斗雨量","心跳包"
        };

        // 03 区 17 个参数的中文名
        private static readonly string[] AuxChanNames = {
            "参数锁","usb端口地址1","usb端口波特率1","usb端口校验核1",
            "串口2地址","串口2波特率","串口2校验核",
            "串口3地址","串口3波特率","串口3校验核",
            "串口4地址","串口4波特率","串口4校验核",
            "照度系数","配置字","硬件版本号","软件版本号"
        };
        /// <summary>
        /// Looks up a display name by absolute address, not by row index. With start 8, the first
        /// row gets ChanNames[8]. Addresses outside 0..15 give an empty name instead of throwing.
        /// </summary>
        private static string ChanName(int addr)
        { return (addr >= 0 && addr < ChanNames.Length) ? ChanNames[addr] : ""; }
        /// <summary>
        /// Same bounds-checked lookup for the 17 parameter names. Any address from 17 up shows an
        /// empty name.
        /// </summary>
        private static string AuxName(int addr)
        { return (addr >= 0 && addr < AuxChanNames.Length) ? AuxChanNames[addr] : ""; }

        // ===== 控件 =====
        private ComboBox cmbPort, cmbBaud, cmbData, cmbParity, cmbStop;
        private ComboBox cmbFc, cmbFmt, cmbWfc;
        private TextBox entSlave, entAddr, entQty, entInterval;
        private TextBox entWAddr, entWVal;
        private Button btnConnect, btnRead, btnPoll, btnWrite;
        private Label statusLbl;
        private DataGridView grid, gridAux;
        private Button btnRelay1, btnRelay2;
        private DataGridView grid02;
        private RichTextBox logBox;

        // ===== 通信相关 =====
        private SerialPort sp;
        private Thread commThread;
        /// <summary>
        /// running is the comm thread's stop flag. pollOn is set by the comm thread and read on the
        /// UI thread to decide whether the poll button starts or stops. Both are volatile because
        /// two threads share them.
        /// </summary>
        private volatile bool running;
        private volatile bool pollOn;
        /// <summary>
        /// spLock serialises whole TX/RX exchanges. The comm thread and the UI-thread relay and
        /// calibration calls share one port, so their frames and replies must not interleave.
        /// </summary>
        private readonly object spLock = new object();
        /// <summary>
        /// A FIFO of pending user commands. It is filled by Enqueue on the UI thread and drained by
        /// CommLoop, always under queueLock.
        /// </summary>
        private readonly Queue<CommCmd> cmdQueue = new Queue<CommCmd>();
        private readonly object queueLock = new object();

        // 当前显示的读取结果
        private List<int> currentValues = new List<int>();
        /// <summary>
        /// Describes currentValues. Coil/discrete results are shown raw, and currentStart is the
        /// address of element 0.
        /// </summary>
        private bool currentIsCoil;
        private int currentStart;

        // 同时显示的 03 区读数（只读）
        private List<int> auxValues = new List<int>();
        private int auxStart = 0;
        /// <summary>
        /// Initial values must match the check boxes' starting Checked states (03 on, 01/02 off),
        /// because the flags only change in CheckedChanged handlers.
        /// </summary>
        private bool auxOn = true;     // 一起读03的勾选状态

        // 01/02 区读数
        private List<int> bits02 = new List<int>();
        /// <summary>
        /// Cached relay states. They change only after a successful coil write or a coil read in
        /// DoReadBits, so a toggle flips this cache rather than reading the device first.
        /// </summary>
        private bool relay1On, relay2On;
        private bool bitsOn = false;     // 同时读01/02的勾选状态

        /// <summary>
        /// One queued request. Slave/Fc/Start/Qty drive reads and polls, Interval is used only for
        /// polls, and WAddr/WFc/WValues are used only for writes.
        /// </summary>
        private class CommCmd
        {
            public int Type; // 0 read 1 write 2 poll 3 stopPoll
            public int Slave, Fc, Start, Qty, Interval;
            public int WAddr, WFc;
            public int[] WValues;
        }

        /// <summary>
        /// Dimensions are set before BuildUi so the pixel sizes below are treated as 96-dpi units.
        /// On close, the flag stops the background loop and the port is closed; the thread is a
        /// background thread, so it does not hold the process open.
        /// </summary>
        public MainForm()
        {
            // 程序按 96dpi 基准设计，AutoScaleMode=Dpi 使其按系统 DPI 等比放大
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildUi();
            RefreshPorts();
            FormClosing += (s, e) =>
            {
                running = false;
                if (sp != null && sp.IsOpen) sp.Close();
            };
        }

        // =======================================================
        // 界面构建
        // =======================================================
        private void BuildUi()
        {
            // ClientSize is in 96-dpi units and the working area is in real pixels, so the area is
            // divided by the scale first. Example: 1920x1040 at 150% gives 1280x693, which clamps
            // to 1193x693. The minimum size then becomes 900x560.
            Text = BRAND + " · " + APP_TITLE + " " + VERSION;
            ClientSize = new Size(1193, 770);
            // 小屏上按工作区等比缩小初始窗口，大屏保持设计尺寸（最大不超过 1193x770）
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            float dpi = CurrentAutoScaleDimensions.Width / 96f;
            int cw = Math.Min(1193, (int)(wa.Width / dpi));
            int ch = Math.Min(770, (int)(wa.Height / dpi));
            ClientSize = new Size(cw, ch);
            MinimumSize = new Size(Math.Min(900, cw), Math.Min(560, ch));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // ---- 顶部标题 ----
            Panel header = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = C_BRAND };
            // The title label is placed right after the brand label's measured width, plus an
            // 8-pixel gap, so the two never overlap whatever the brand text is.
            Label hBrand = new Label
            {
                Text = BRAND, ForeColor = Color.White, BackColor = C_BRAND,
                Font = new Font("Microsoft YaHei", 13F, FontStyle.Bold),
                AutoSize = true, Location = new Point(16, 10)
            };
            Label hTitle = new Label
            {
                Text = APP_TITLE + "  " + VERSION,
                ForeColor = Color.FromArgb(200, 228, 192), BackColor = C_BRAND,
                Font = new Font("Microsoft YaHei", 10F), AutoSize = true,
                Location = new Point(16 + hBrand.PreferredWidth + 8, 13)
            };
            statusLbl = new Label
            {
                Text = "● 未连接", ForeColor = Color.FromArgb(255, 179, 179),
                BackColor = C_BRAND, Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold),
                AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            header.Controls.Add(hBrand);
            header.Controls.Add(hTitle);
            header.Controls.Add(statusLbl);
            // 顶栏尺寸在窗口创建之后才拿到实际标签宽度，统一在此吸附到右上角
            header.Resize += (s, e) => statusLbl.Location = new Point(header.Width - statusLbl.Width - 16, 12);
            Controls.Add(header);

            // ---- 左侧面板 ----
            Panel left = new Panel { Dock = DockStyle.Left, Width = 305, BackColor = Color.FromArgb(243, 247, 241) };
            // The left panel is filled before it is added, so the combo boxes exist before the
            // constructor's RefreshPorts call uses cmbPort.
            BuildLeftPanel(left);
            Controls.Add(left);

            // ---- 底部日志 ----
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 110, BackColor = Color.White };
            logBox = new RichTextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true,
                BackColor = Color.FromArgb(251, 252, 253),
                BorderStyle = BorderStyle.None,
                Font = new Font("Consolas", 9F),
                DetectUrls = false,
            };
            bottom.Controls.Add(logBox);
            Controls.Add(bottom);

            // ---- 右侧面板 ----
            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            BuildRightPanel(right);
            Controls.Add(right);
            // Docking is laid out from the highest child index down. The header (3) takes the top,
            // the log (2) the bottom, the left panel (1) the left edge, and the Fill panel (0)
            // gets what remains.
            Controls.SetChildIndex(right, 0);
            Controls.SetChildIndex(left, 1);
            Controls.SetChildIndex(bottom, 2);
            Controls.SetChildIndex(header, 3);
        }

        /// <summary>
        /// Lays out three fixed-position group boxes (port, read, write) and the two bottom
        /// buttons. Each input control is stored in a field, because Connect, TryReadParams and
        /// WriteValues read their Text later.
        /// </summary>
        private void BuildLeftPanel(Panel left)
        {
            // === 串口设置组 ===
            GroupBox g1 = new GroupBox { Text = " 串口设置 ", Left = 10, Top = 6, Width = 285, Height = 190, BackColor = left.BackColor };
            AddLabel(g1, "端口", 12, 22);
            cmbPort = AddCombo(g1, 80, 22, 112);
            Button btnRefresh = AddButton(g1, "刷新", 200, 22, 60, 24);
            btnRefresh.Click += (s, e) => RefreshPorts();

            AddLabel(g1, "波特率", 12, 50);
            cmbBaud = AddCombo(g1, 80, 50, 158);
            cmbBaud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            cmbBaud.SelectedItem = "9600";

            AddLabel(g1, "数据位", 12, 78);
            cmbData = AddCombo(g1, 80, 78, 158);
            cmbData.Items.AddRange(new object[] { "8", "7", "6", "5" });
            cmbData.SelectedItem = "8";

            AddLabel(g1, "校验位", 12, 106);
            cmbParity = AddCombo(g1, 80, 106, 158);
            cmbParity.Items.AddRange(new object[] { "无(N)", "偶(E)", "奇(O)" });
            cmbParity.SelectedItem = "无(N)";

            AddLabel(g1, "停止位", 12, 134);
            cmbStop = AddCombo(g1, 80, 134, 158);
            cmbStop.Items.AddRange(new object[] { "1", "1.5", "2" });
            cmbStop.SelectedItem = "1";

            btnConnect = new Button
            {
                Text = "连接设备", Left = 12, Top = 164, Width = 260, Height = 26,
                BackColor = C_BRAND, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
            };
            btnConnect.FlatAppearance.BorderSize = 0;
            btnConnect.Click += (s, e) => ToggleConnect();
            g1.Controls.Add(btnConnect);
            left.Controls.Add(g1);

            // === 读取设置组 ===
            GroupBox g2 = new GroupBox { Text = " 读取设置 ", Left = 10, Top = 204, Width = 285, Height = 190, BackColor = left.BackColor };
            AddLabel(g2, "从站地址", 12, 18);
            entSlave = AddText(g2, 80, 18);
            entSlave.Text = "1";

            AddLabel(g2, "功能码", 12, 46);
            cmbFc = AddCombo(g2, 80, 46, 158);
            cmbFc.Items.AddRange(new object[] { "04 读输入寄存器", "03 读保持寄存器", "01 读线圈", "02 读离散输入" });
            cmbFc.SelectedItem = "04 读输入寄存器";

            AddLabel(g2, "起始地址", 12, 74);
            entAddr = AddText(g2, 80, 74);
            entAddr.Text = "0";

            AddLabel(g2, "数量", 12, 102);
            entQty = AddText(g2, 80, 102);
            entQty.Text = "16";

            AddLabel(g2, "间隔ms", 12, 130);
            entInterval = AddText(g2, 80, 130);
            entInterval.Text = "1000";

            btnRead = AddButton(g2, "读取一次", 12, 164, 125, 26);
            btnRead.Click += (s, e) => ReadOnce();
            btnPoll = AddButton(g2, "开始轮询", 147, 164, 125, 26);
            btnPoll.Click += (s, e) => TogglePoll();
            left.Controls.Add(g2);

            // === 写操作组 ===
            GroupBox g3 = new GroupBox { Text = " 写操作 ", Left = 10, Top = 402, Width = 285, Height = 158, BackColor = left.BackColor };
            AddLabel(g3, "功能码", 12, 16);
            cmbWfc = AddCombo(g3, 80, 16, 158);
            cmbWfc.Items.AddRange(new object[] { "06 写单个寄存器", "16 写多个寄存器", "05 写单个线圈", "15 写多个线圈" });
            cmbWfc.SelectedItem = "06 写单个寄存器";

            AddLabel(g3, "地址", 12, 44);
            entWAddr = AddText(g3, 80, 44);
            entWAddr.Text = "0";

            AddLabel(g3, "值", 12, 72);
            entWVal = AddText(g3, 80, 72);
            entWVal.Text = "0";

            Label hint = new Label
            {
                Text = "多个值用英文逗号分隔（16/15功能码）", Left = 12, Top = 100, AutoSize = true,
                ForeColor = Color.FromArgb(102, 102, 102), BackColor = g3.BackColor,
                Font = new Font("Microsoft YaHei", 8F)
            };
            g3.Controls.Add(hint);

            btnWrite = new Button
            {
                Text = "写入", Left = 12, Top = 128, Width = 260, Height = 26,
                BackColor = C_GREEN, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
            };
            btnWrite.FlatAppearance.BorderSize = 0;
            btnWrite.Click += (s, e) => WriteValues();
            g3.Controls.Add(btnWrite);
            left.Controls.Add(g3);

            // 底部：调试标定 / 关于
            Button btnCalib = AddButton(left, "调试标定", 12, 568, 126, 26);
            btnCalib.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);
            btnCalib.Click += (s, e) => {
                if (!CheckConnected()) return;
                new CalibForm(this).ShowDialog(this);
            };
            Button btnAbout = AddButton(left, "关于本软件", 146, 568, 126, 26);
            btnAbout.Click += (s, e) => MessageBox.Show(this,
                BRAND + " " + APP_TITLE + " " + VERSION + "\n\n" +
                "本工具用于 Modbus RTU 串口从站设备（如大棚环境监测主板）的调试：\n" +
                "· 读取：功能码 01/02/03/04\n" +
                "· 写入：功能码 05/06/15/16\n" +
                "· 周期轮询、多种数据显示格式\n" +
                "· 通信帧日志与异常码解析\n\n" +
                "© " + BRAND + " 出品",
                "关于本软件", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds the toolbar and three left-docked areas: the main/parameter split, the relay
        /// buttons and the 02 status grid. Their order is fixed by the SetChildIndex calls at the
        /// end.
        /// </summary>
        private void BuildRightPanel(Panel right)
        {
            // === 顶部工具区 ===
            Panel tools = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(234, 242, 232) };
            // The format combo only changes how stored values are displayed. Changing it redraws
            // both grids from currentValues and auxValues without touching the device.
            Label lblFmt = new Label { Text = "数据显示", ForeColor = C_BRAND, BackColor = tools.BackColor, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold), AutoSize = true, Location = new Point(10, 8) };
            Label lblFmt2 = new Label { Text = "格式：", BackColor = tools.BackColor, AutoSize = true, Location = new Point(140, 8) };
            cmbFmt = new ComboBox { Left = 188, Top = 5, Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFmt.Items.AddRange(new object[] { "DEC", "HEX", "SIGNED", "FLOAT", "DWORD" });
            cmbFmt.SelectedItem = "DEC";
            cmbFmt.SelectedIndexChanged += (s, e) => { UpdateGrid(); UpdateGridAux(); };
            // 顶部两个只读开关（不写设备）：持续显示 03 区 / 01·02 状态区
            CheckBox chk3 = new CheckBox { Text = "同时读03保持寄存器", Left = 300, Top = 8, AutoSize = true, BackColor = tools.BackColor, ForeColor = C_BRAND, Font = new Font("Microsoft YaHei", 9F), Checked = true };
            // Unchecking clears the parameter table at once. The comm thread reads auxOn before
            // each read or poll cycle, so later cycles skip the extra 03 request.
            chk3.CheckedChanged += (s, e) => { auxOn = chk3.Checked; if (!auxOn && gridAux != null) gridAux.Rows.Clear(); };
            CheckBox chk0102 = new CheckBox { Text = "同时读01/02状态", Left = 470, Top = 8, AutoSize = true, BackColor = tools.BackColor, ForeColor = C_BRAND, Font = new Font("Microsoft YaHei", 9F), Checked = false };
            // bitsOn works the same way for the 01/02 reads. Unchecking clears only the 02 grid,
            // and the relay buttons keep their last known state.
            chk0102.CheckedChanged += (s, e) => { bitsOn = chk0102.Checked; if (!bitsOn && grid02 != null) grid02.Rows.Clear(); };
            tools.Controls.Add(lblFmt);
            tools.Controls.Add(lblFmt2);
            tools.Controls.Add(cmbFmt);
            tools.Controls.Add(chk3);
            tools.Controls.Add(chk0102);
            Button btnCfg = AddButton(tools, "配置字", 660, 5, 95, 26);
            btnCfg.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);
            btnCfg.ForeColor = C_BRAND;
            // Unlike calibration, the configuration dialog opens without a connection check.
            btnCfg.Click += (s, e) => {
                new ConfigForm(this).ShowDialog(this);
            };
            Button btnHelp = AddButton(tools, "使用说明", 770, 5, 95, 26);
            btnHelp.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);
            btnHelp.ForeColor = C_BRAND;
            btnHelp.Click += (s, e) => new HelpForm(Icon).ShowDialog(this);
            right.Controls.Add(tools);

            // === 下方区域布局：
            //   读取结果 + 03 区参数表（可拖动分隔）
            //   01 继电器输出（开/关按钮）
            //   02 状态
            // 继电器按钮区
            Panel relayArea = new Panel { Dock = DockStyle.Left, Width = 118, BackColor = Color.White };
            // Buttons are given fixed Top positions (30 and 66) below the 22-pixel docked title,
            // so they sit under it rather than docking.
            Label relayTitle = new Label { Text = "01 继电器输出", Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold), ForeColor = C_BRAND, BackColor = Color.White };
            btnRelay1 = MakeRelayButton("继电器1：关", 30);
            btnRelay2 = MakeRelayButton("继电器2：关", 66);
            btnRelay1.Click += (s, e) => ToggleRelay(0);
            btnRelay2.Click += (s, e) => ToggleRelay(1);
            relayArea.Controls.Add(btnRelay1);
            relayArea.Controls.Add(btnRelay2);
            relayArea.Controls.Add(relayTitle);
            // 02 状态区
            Panel bitsArea = new Panel { Dock = DockStyle.Left, Width = 100, BackColor = Color.White };
            Label bitsTitle = new Label { Text = "02 状态", Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold), ForeColor = C_BRAND, BackColor = Color.White };
            // 02 列：Fill 填满标题下方的全部高度
            grid02 = MakeBitGrid();
            // Index 0 makes the Fill grid dock last, so it takes only the height left under the
            // Top-docked title.
            bitsArea.Controls.Add(grid02);
            bitsArea.Controls.Add(bitsTitle);
            bitsArea.Controls.SetChildIndex(grid02, 0);
            bitsArea.Controls.SetChildIndex(bitsTitle, 1);
            right.Controls.Add(relayArea);
            right.Controls.Add(bitsArea);

            // 读取结果网格
            grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, RowHeadersVisible = false, BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9F)
            };
            // The result grid has three fixed-width columns. UpdateGrid adds rows positionally in
            // channel, address, value order.
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 238, 216);
            grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            grid.Columns.Add("channel", "通道名称");
            grid.Columns.Add("addr", "寄存器/线圈地址");
            grid.Columns.Add("value", "数值");
            grid.Columns["channel"].Width = 150;
            grid.Columns["addr"].Width = 70;
            grid.Columns["value"].Width = 110;

            // 右侧参数表（03 区，只读显示）
            gridAux = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, RowHeadersVisible = false, BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9F)
            };
            gridAux.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 238, 216);
            gridAux.DefaultCellStyle.SelectionForeColor = Color.Black;
            gridAux.Columns.Add("channel", "通道名称");
            gridAux.Columns.Add("addr", "地址");
            gridAux.Columns.Add("value", "数值(03)");
            gridAux.Columns["channel"].Width = 118;
            gridAux.Columns["addr"].Width = 50;
            gridAux.Columns["value"].Width = 64;

            // 主网格区：读取结果 + 参数表，其间可拖动分隔器
            SplitContainer body = new SplitContainer
            {
                Dock = DockStyle.Left,
                Orientation = Orientation.Vertical,
                Size = new Size(594, 600),
            };
            // The two panes' minimum sizes (300 + 230) must fit inside the 594-pixel body width.
            body.SplitterDistance = 336;
            body.Panel1MinSize = 300;
            body.Panel2MinSize = 230;
            body.Panel1.Controls.Add(grid);
            body.Panel2.Controls.Add(gridAux);
            right.Controls.Add(body);

            // 布局 z-order。Dock 按 z-order 从高位到低位分配：高 index 的面板先吃掉边缘。
            // 工具栏先占顶部，随后网格区、继电器区、02 状态区依次靠左排列。
            // 顶层顺序（从前往后）：bitsArea → relayArea → body → tools
            right.Controls.SetChildIndex(bitsArea, 0);   // 最靠前
            // With bitsArea at 0 and tools at 3, the toolbar docks first. Then body, relayArea and
            // bitsArea each take the next strip from the left, in that order.
            right.Controls.SetChildIndex(relayArea, 1);
            right.Controls.SetChildIndex(body, 2);
            right.Controls.SetChildIndex(tools, 3);      // 最靠后
        }

        /// <summary>
        /// All labels get a fixed 64x24 size and inherit the parent's background, so the inputs
        /// line up at x = 80.
        /// </summary>
        private static void AddLabel(Control parent, string text, int x, int y)
        {
            Label l = new Label { Text = text, Left = x, Top = y, AutoSize = false, Size = new Size(64, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = parent.BackColor, Font = new Font("Microsoft YaHei", 9F) };
            parent.Controls.Add(l);
        }
        private static ComboBox AddCombo(Control parent, int x, int y, int w)
        {
            ComboBox c = new ComboBox { Left = x, Top = y, Width = w };
            parent.Controls.Add(c);
            return c;
        }
        private static TextBox AddText(Control parent, int x, int y)
        {
            TextBox t = new TextBox { Left = x, Top = y, Width = 158 };
            parent.Controls.Add(t);
            return t;
        }
        private static Button AddButton(Control parent, string text, int x, int y, int w, int h)
        {
            Button b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.Flat };
            b.FlatAppearance.BorderSize = 1;
            parent.Controls.Add(b);
            return b;
        }

        // 继电器输出按钮（01 区开/关 写）
        private Button MakeRelayButton(string text, int top)
        {
            // Starts grey with an "off" caption. The first ApplyRelayButton call replaces both
            // caption and colour.
            Button b = new Button
            {
                Text = text, Left = 6, Top = top, Width = 104, Height = 30,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(200, 200, 200),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
            };
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        // 按当前 relay1On/relay2On 刷新继电器按钮文字与颜色
        private void RefreshRelayButtons()
        {
            // Redraws both relay buttons from the cached flags. It is called after a successful
            // write or a coil read; off the UI thread it re-posts itself with BeginInvoke.
            if (InvokeRequired) { BeginInvoke(new MethodInvoker(RefreshRelayButtons)); return; }
            ApplyRelayButton(btnRelay1, "继电器1", relay1On);
            ApplyRelayButton(btnRelay2, "继电器2", relay2On);
        }
        /// <summary>
        /// A null button is skipped. The caption and colour depend only on the on flag.
        /// </summary>
        private static void ApplyRelayButton(Button b, string name, bool on)
        {
            if (b == null) return;
            b.Text = name + (on ? "：开 ON" : "：关 OFF");
            b.BackColor = on ? C_BRAND : Color.FromArgb(190, 190, 190);
            b.ForeColor = Color.White;
        }

        // 切换/写入某个继电器（01 区线圈）
        private void ToggleRelay(int idx)
        {
            // Relay toggles do not go through the queue. The coil write runs synchronously on the
            // UI thread and may wait on spLock while the comm thread finishes its current
            // exchange.
            if (sp == null || !sp.IsOpen)
            {
                MessageBox.Show(this, "请先连接设备后再操作继电器输出", "未连接",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Relay 1 is coil 0 and relay 2 is coil 1. The target state is the inverse of the
            // cached flag.
            bool newVal = (idx == 0) ? !relay1On : !relay2On;
            string err;
            if (!WriteCoil(idx, newVal, out err))
            {
                AppendLog("继电器" + (idx + 1) + "写入失败：" + err, C_RED);
                MessageBox.Show(this, "继电器" + (idx + 1) + "写入失败：" + err, "写入失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The cache is updated only after the device has acknowledged the write, so a failed
            // write leaves the button showing the old state.
            if (idx == 0) relay1On = newVal; else relay2On = newVal;
            RefreshRelayButtons();
            AppendLog("继电器" + (idx + 1) + " → " + (newVal ? "ON（线圈 1）" : "OFF（线圈 0）") + "，01 区地址 " + idx, C_TEAL);
        }

        // 创建 02 区（8 路状态）表格
        private static DataGridView MakeBitGrid()
        {
            // The 02 grid has no scroll bars and fills its area, so the eight status rows are
            // meant to fit in the visible height.
            DataGridView g = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, RowHeadersVisible = false, BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9F),
                ScrollBars = ScrollBars.None,
            };
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 238, 216);
            g.DefaultCellStyle.SelectionForeColor = Color.Black;
            g.Columns.Add("addr", "地址");
            g.Columns.Add("state", "状态");
            g.Columns["addr"].Width = 42;
            g.Columns["state"].Width = 52;
            return g;
        }

        // =======================================================
        // 端口与连接
        // =======================================================
        private void RefreshPorts()
        {
            // When no ports are found, a placeholder item containing "串口" is selected. Connect
            // rejects it by that word.
            string[] ports = SerialPort.GetPortNames();
            cmbPort.Items.Clear();
            if (ports.Length == 0)
            {
                cmbPort.Items.Add("（未检测到串口）"); cmbPort.SelectedIndex = 0;
            }
            else
            {
                foreach (var p in ports) cmbPort.Items.Add(p);
                cmbPort.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The port's open state decides the action, so the same button connects and disconnects.
        /// </summary>
        private void ToggleConnect()
        {
            if (sp != null && sp.IsOpen) Disconnect();
            else Connect();
        }

        private void Connect()
        {
            // Both an empty selection and the placeholder entry are refused before any port is
            // opened.
            if (cmbPort.SelectedItem == null || cmbPort.Text.Contains("串口"))
            {
                MessageBox.Show(this, "请先选择有效的串口端口", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Only the text before the first space is used as the port name.
            string portName = cmbPort.Text.Split(' ')[0].Trim();
            int baud, dataBits;
            if (!int.TryParse(cmbBaud.Text, out baud) || !int.TryParse(cmbData.Text, out dataBits))
            {
                MessageBox.Show(this, "串口参数无效", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Parity is chosen by the Chinese character in the item text; anything unmatched falls
            // back to None. Stop bits fall back to One for any text other than "1.5" or "2".
            Parity parity = cmbParity.Text.Contains("偶") ? Parity.Even : (cmbParity.Text.Contains("奇") ? Parity.Odd : Parity.None);
            StopBits stop = cmbStop.Text == "1.5" ? StopBits.OnePointFive : (cmbStop.Text == "2" ? StopBits.Two : StopBits.One);

            try
            {
                // A one-second timeout applies to every ReadByte and Write. ReceiveFrame relies on
                // the read timeout to give up on a silent slave.
                sp = new SerialPort(portName, baud, parity, dataBits, stop);
                sp.ReadTimeout = 1000;
                sp.WriteTimeout = 1000;
                sp.Open();
                // Any bytes left in either buffer are discarded right after opening, so the first
                // exchange starts clean.
                sp.DiscardInBuffer();
                sp.DiscardOutBuffer();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法打开串口 " + portName + "：\n" + ex.Message, "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                sp = null;
                return;
            }
            // The comm thread is started only after the port is open. On failure, sp is reset to
            // null so the connection checks keep treating the tool as disconnected.
            running = true;
            commThread = new Thread(CommLoop) { IsBackground = true };
            commThread.Start();
            SetConnectedUi(true);
            AppendLog("已连接 " + portName + " @ " + baud + "bps " + dataBits + "数据位 " +
                      (parity == Parity.None ? "无校验" : parity == Parity.Even ? "偶校验" : "奇校验") + " " + stop + "停止位", C_TEAL);
        }

        private void Disconnect()
        {
            // Clearing running first lets CommLoop leave its loop. Waiting up to two seconds
            // before closing the port lets any exchange already in progress finish.
            running = false;
            if (commThread != null) { commThread.Join(2000); commThread = null; }
            if (sp != null && sp.IsOpen) sp.Close();
            pollOn = false;
            SetConnectedUi(false);
            AppendLog("已断开连接", Color.FromArgb(51, 51, 51));
        }

        /// <summary>
        /// May be called from any thread. Off the UI thread it re-posts itself with BeginInvoke and
        /// returns.
        /// </summary>
        private void SetConnectedUi(bool on)
        {
            if (InvokeRequired) { BeginInvoke(new MethodInvoker(() => SetConnectedUi(on))); return; }
            btnConnect.Text = on ? "断开连接" : "连接设备";
            btnConnect.BackColor = on ? C_RED : C_BRAND;
            statusLbl.Text = on ? "● 已连接" : "● 未连接";
            statusLbl.ForeColor = on ? Color.FromArgb(172, 232, 164) : Color.FromArgb(255, 179, 179);
            // Any poll is reset with the connection: the button returns to "start", and it is
            // enabled only while connected.
            btnPoll.Text = "开始轮询";
            btnPoll.Enabled = on;
        }

        // 通信线程主循环
        private void CommLoop()
        {
            // poll holds the active poll command (null when idle), and next is when it is due.
            // Both live only on this thread and are changed by HandleCmd through ref.
            CommCmd poll = null;
            DateTime next = DateTime.MinValue;

            // On each pass, every queued command is drained first, then the poll runs if it is
            // due, then the thread sleeps briefly. Queued reads and writes therefore always go
            // before the poll.
            while (running)
            {
                // 处理命令队列
                while (true)
                {
                    CommCmd cmd = null;
                    // Only the dequeue is done under the lock. The command itself runs with
                    // queueLock released, so the UI can keep queueing during a slow exchange.
                    lock (queueLock) { if (cmdQueue.Count > 0) cmd = cmdQueue.Dequeue(); }
                    if (cmd == null) break;
                    HandleCmd(cmd, ref poll, ref next);
                    // Stops at once when running has been cleared during a command, without
                    // running a poll or sleeping.
                    if (!running) return;
                }
                // 轮询
                if (poll != null && DateTime.Now >= next)
                {
                    // Any exception during a poll cycle stops polling entirely. continue skips
                    // rescheduling and sleeping, and polling resumes only after a new start
                    // command.
                    try
                    {
                        DoRead(poll);
                        if (auxOn) DoReadAux(poll);   // 持续读03保持寄存器
                        if (bitsOn) DoReadBits(poll);  // 持续读01/02状态区
                    }
                    catch (Exception ex) { AppendLog("轮询读取异常：" + ex.Message, C_RED); poll = null; pollOn = false; SetPollBtn(false); continue; }
                    // The next poll is timed from the end of this cycle, so the real period is the
                    // interval plus the time spent on the exchanges.
                    next = DateTime.Now.AddMilliseconds(poll.Interval);
                }
                // Sleeps until the poll is due, at least 10 ms and at most 150 ms. With a 1000 ms
                // interval, the loop wakes about every 150 ms, so queued commands wait at most
                // that long.
                int wait = (poll == null) ? 50 : (int)(next - DateTime.Now).TotalMilliseconds;
                if (wait < 10) wait = 10;
                Thread.Sleep(Math.Min(wait, 150));
            }
        }

        /// <summary>
        /// Type 0 reads once, type 1 writes, type 2 starts polling and type 3 stops it. Read and
        /// write failures are logged here and never stop the loop.
        /// </summary>
        private void HandleCmd(CommCmd cmd, ref CommCmd poll, ref DateTime next)
        {
            switch (cmd.Type)
            {
                case 0: // 读
                    try
                    {
                        DoRead(cmd);
                        if (auxOn) DoReadAux(cmd);   // 主读后同时读03
                        if (bitsOn) DoReadBits(cmd);  // 同时读01/02
                    }
                    catch (Exception ex) { AppendLog("读取异常：" + ex.Message, C_RED); }
                    break;
                case 1: // 写
                    try { DoWrite(cmd); }
                    catch (Exception ex) { AppendLog("写入异常：" + ex.Message, C_RED); }
                    break;
                case 2: // 开始轮询
                    // A new start replaces any existing poll. Setting next to now makes the first
                    // poll cycle run on this same loop pass.
                    poll = cmd; pollOn = true; next = DateTime.Now;
                    SetPollBtn(true);
                    AppendLog("开始轮询：从站" + cmd.Slave + " " + ModbusCore.FcLabel(cmd.Fc) + " 起始" + cmd.Start + " 数量" + cmd.Qty + " 间隔" + cmd.Interval + "ms", Color.FromArgb(51, 51, 51));
                    break;
                case 3: // 停止轮询
                    poll = null; pollOn = false;
                    SetPollBtn(false);
                    AppendLog("已停止轮询", Color.FromArgb(51, 51, 51));
                    break;
            }
        }

        private void DoRead(CommCmd cmd)
        {
            // All five calls here can throw; exceptions go to the caller's catch in HandleCmd or
            // CommLoop. Clearing the input buffer first keeps a late reply from an earlier request
            // from being read as this one's response.
            lock (spLock)
            {
                sp.DiscardInBuffer();
                byte[] req = ModbusCore.BuildRead(cmd.Slave, cmd.Fc, cmd.Start, cmd.Qty);
                sp.Write(req, 0, req.Length);
                AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);

                byte[] resp; string err;
                if (!ReceiveFrame(cmd.Slave, out resp, out err))
                { AppendLog("RX 无数据：" + err, C_RED); return; }
                AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);

                List<int> values; string perr;
                if (!ModbusCore.ParseResponse(resp, cmd.Fc, out values, out perr))
                { AppendLog("解析失败：" + perr, C_RED); return; }

                // Results are stored before the grid redraw is posted. On a failed reply, the
                // early returns above leave the previous values on screen.
                currentValues = values;
                // Function codes 01 and 02 mark the result as bits. UpdateGrid then ignores the
                // display format and channel names for it.
                currentIsCoil = (cmd.Fc == FC_READ_COILS || cmd.Fc == FC_READ_DISCRETE);
                currentStart = cmd.Start;
                UpdateGrid();
                AppendLog("读取成功：" + values.Count + " 项（" + ModbusCore.FcLabel(cmd.Fc) + "）", C_TEAL);
            }
        }

        // 同时读取 03 区 17 个辅助参数，结果只显示在右侧参数表（不影响主读取）
        private void DoReadAux(CommCmd cmd)
        {
            // A separate exchange that always reads holding registers 0..16 from the same slave,
            // whatever the main read's function code and range were.
            lock (spLock)
            {
                sp.DiscardInBuffer();
                byte[] req = ModbusCore.BuildRead(cmd.Slave, FC_READ_HOLDING, AUX_START, AUX_QTY);
                sp.Write(req, 0, req.Length);
                AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);

                byte[] resp; string err;
                if (!ReceiveFrame(cmd.Slave, out resp, out err))
                { AppendLog("RX 无数据(03)：" + err, C_RED); return; }
                AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);

                List<int> values; string perr;
                if (!ModbusCore.ParseResponse(resp, FC_READ_HOLDING, out values, out perr))
                { AppendLog("解析失败(03)：" + perr, C_RED); return; }

                // auxStart is always 0, so the parameter names line up with the register
                // addresses.
                auxValues = values;
                auxStart = AUX_START;
                UpdateGridAux();
                AppendLog("读取成功(03)：" + values.Count + " 项", C_TEAL);
            }
        }

        // 同时读取 01/02 区（继电器输出 + 8 路状态）
        private void DoReadBits(CommCmd cmd)
        {
            // Coils go into a throwaway list with no grid, because coil state is shown only
            // through the relay buttons. Discrete inputs go into bits02 and the 02 grid.
            List<int> vals01 = new List<int>();
            ReadBitBlock(cmd.Slave, FC_READ_COILS, vals01, null, "01");
            // Coil 0 drives relay 1 and coil 1 drives relay 2. An empty or failed read leaves both
            // cached flags unchanged.
            if (vals01.Count > 0) { relay1On = (vals01[0] != 0); relay2On = (vals01.Count > 1 && vals01[1] != 0); RefreshRelayButtons(); }
            ReadBitBlock(cmd.Slave, FC_READ_DISCRETE, bits02, grid02, "02");          // 02 状态
        }

        // 读一个 01/02 状态区（地址默认从 0 开始）
        private void ReadBitBlock(int slave, int fc, List<int> target, DataGridView g, string tag)
        {
            // Always reads eight bits from address 0. On a timeout or parse error, target is left
            // holding its earlier contents.
            lock (spLock)
            {
                sp.DiscardInBuffer();
                byte[] req = ModbusCore.BuildRead(slave, fc, 0, BIT_QTY);
                sp.Write(req, 0, req.Length);
                AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);

                byte[] resp; string err;
                if (!ReceiveFrame(slave, out resp, out err))
                { AppendLog("RX 无数据(" + tag + ")：" + err, C_RED); return; }
                AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);

                List<int> values; string perr;
                if (!ModbusCore.ParseResponse(resp, fc, out values, out perr))
                { AppendLog("解析失败(" + tag + ")：" + perr, C_RED); return; }

                // The target list is refilled in place rather than replaced, so callers that hold
                // a reference to it (bits02) see the new values.
                target.Clear(); target.AddRange(values);
                if (g != null) UpdateBitGrid(g, target);
                AppendLog("读取成功(" + tag + ")：" + values.Count + " 项", C_TEAL);
            }
        }

        // 刷新 02 区表格（地址从 0 开始的状态位）
        private void UpdateBitGrid(DataGridView g, List<int> values)
        {
            // Rows are numbered from 0 by position, because ReadBitBlock always starts at address
            // 0.
            if (g.InvokeRequired) { g.BeginInvoke(new MethodInvoker(() => UpdateBitGrid(g, values))); return; }
            g.Rows.Clear();
            for (int i = 0; i < values.Count; i++)
                g.Rows.Add(i.ToString(), values[i].ToString());
        }

        // 执行写操作（05/06/15/16）
        private void DoWrite(CommCmd cmd)
        {
            // The request type is chosen by WFc. A single write uses only WValues[0], and a coil
            // write sends on for any non-zero value.
            lock (spLock)
            {
                sp.DiscardInBuffer();
                byte[] req;
                switch (cmd.WFc)
                {
                    case FC_WRITE_REG:
                        req = ModbusCore.BuildWriteReg(cmd.Slave, cmd.WAddr, cmd.WValues[0]);
                        break;
                    case FC_WRITE_COIL:
                        req = ModbusCore.BuildWriteCoil(cmd.Slave, cmd.WAddr, cmd.WValues[0] != 0);
                        break;
                    case FC_WRITE_MULTI_REGS:
                        req = ModbusCore.BuildWriteMultiRegs(cmd.Slave, cmd.WAddr, cmd.WValues);
                        break;
                    case FC_WRITE_MULTI_COILS:
                        req = ModbusCore.BuildWriteMultiCoils(cmd.Slave, cmd.WAddr, cmd.WValues);
                        break;
                    default:
                        // An unrecognised write code sends nothing and logs nothing.
                        return;
                }
                sp.Write(req, 0, req.Length);
                AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);

                byte[] resp; string err;
                if (!ReceiveFrame(cmd.Slave, out resp, out err))
                { AppendLog("RX 无数据：" + err, C_RED); return; }
                AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);

                List<int> values; string perr;
                if (!ModbusCore.ParseResponse(resp, cmd.WFc, out values, out perr))
                { AppendLog("写入失败：" + perr, C_RED); return; }

                // The success count is 1 for single writes and the number of values for the
                // multi-write codes.
                int count = (cmd.WFc == FC_WRITE_REG || cmd.WFc == FC_WRITE_COIL) ? 1 : cmd.WValues.Length;
                AppendLog("写入成功：" + count + " 项（" + ModbusCore.FcLabel(cmd.WFc) + "，地址 " + cmd.WAddr + "）", C_TEAL);
            }
        }

        // 标定用：加锁后读 03 快照（复用同一串口通道）
        internal List<int> CalibRead(int start, int qty, out string err)
        {
            // Needs sp to be open. If it is not, the null or closed-port exception lands in the
            // catch below and comes back as an error string.
            err = null;
            // TryParse leaves 0 on failure, which is outside 1..247, so any bad slave text falls
            // back to slave 1.
            int slave; int.TryParse(entSlave.Text, out slave);
            if (slave < 1 || slave > 247) slave = 1;
            // Returns null with err set on a timeout, a bad reply or a port exception. On success
            // it returns the parsed register values in address order.
            lock (spLock)
            {
                try
                {
                    sp.DiscardInBuffer();
                    byte[] req = ModbusCore.BuildRead(slave, FC_READ_HOLDING, start, qty);
                    sp.Write(req, 0, req.Length);
                    AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);
                    byte[] resp; string rerr;
                    if (!ReceiveFrame(slave, out resp, out rerr)) { err = rerr; return null; }
                    AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);
                    List<int> values; string perr;
                    if (!ModbusCore.ParseResponse(resp, FC_READ_HOLDING, out values, out perr)) { err = perr; return null; }
                    return values;
                }
                catch (Exception ex) { err = "串口错误：" + ex.Message; return null; }
            }
        }

        // 标定用：加锁后写一个保持寄存器（复用同一串口通道）
        internal bool CalibWriteReg(int addr, int value, out string err)
        {
            // Uses the same slave fallback to 1 and the same locking as CalibRead. Returns true
            // only when the reply parses as a valid 06 echo.
            err = null;
            int slave; int.TryParse(entSlave.Text, out slave);
            if (slave < 1 || slave > 247) slave = 1;
            lock (spLock)
            {
                try
                {
                    sp.DiscardInBuffer();
                    // The value is passed straight to the frame builder; no range check is made
                    // here.
                    byte[] req = ModbusCore.BuildWriteReg(slave, addr, value);
                    sp.Write(req, 0, req.Length);
                    AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);
                    byte[] resp; string rerr;
                    if (!ReceiveFrame(slave, out resp, out rerr)) { err = rerr; return false; }
                    AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);
                    List<int> values; string perr;
                    if (!ModbusCore.ParseResponse(resp, FC_WRITE_REG, out values, out perr)) { err = perr; return false; }
                    return true;
                }
                catch (Exception ex) { err = "串口错误：" + ex.Message; return false; }
            }
        }

        // 写一个线圈（用于切换继电器）
        internal bool WriteCoil(int addr, bool on, out string err)
        {
            // Same pattern as CalibWriteReg but for function 05. ToggleRelay passes the relay
            // index as the coil address.
            err = null;
            int slave; int.TryParse(entSlave.Text, out slave);
            if (slave < 1 || slave > 247) slave = 1;
            lock (spLock)
            {
                try
                {
                    sp.DiscardInBuffer();
                    // on is given to the coil frame builder as a bool; how it is encoded on the
                    // wire is left to ModbusCore.
                    byte[] req = ModbusCore.BuildWriteCoil(slave, addr, on);
                    sp.Write(req, 0, req.Length);
                    AppendLog("TX " + ModbusCore.Hex(req), C_BRAND);
                    byte[] resp; string rerr;
                    if (!ReceiveFrame(slave, out resp, out rerr)) { err = rerr; return false; }
                    AppendLog("RX " + ModbusCore.Hex(resp), C_GREEN);
                    List<int> values; string perr;
                    if (!ModbusCore.ParseResponse(resp, FC_WRITE_COIL, out values, out perr)) { err = perr; return false; }
                    return true;
                }
                catch (Exception ex) { err = "串口错误：" + ex.Message; return false; }
            }
        }

        // 接收一帧响应（简易框架：从站地址匹配 ＋ 长度识别）
        private bool ReceiveFrame(int slave, out byte[] raw, out string err)
        {
            // Frames a reply by length from the function code, not by inter-byte silence. Leading
            // bytes that do not match the slave address are skipped.
            raw = null; err = null;
            try
            {
                // 容错等待起始地址
                while (true)
                {
                    // A silent slave normally ends here with the port's TimeoutException, caught
                    // below as "接收超时". The b < 0 checks cover an end-of-stream result.
                    int b = sp.ReadByte();
                    if (b < 0) { err = "接收超时（无响应）"; return false; }
                    // Any byte that is not the slave address is treated as noise and skipped, and
                    // the scan moves on.
                    if (b != slave) continue;
                    // The byte after the address is the function code; if it is not one handled
                    // here, the scan resumes from the next byte.
                    int fc = sp.ReadByte();
                    if (fc < 0) { err = "接收超时（帧头不完整）"; return false; }
                    // 异常响应
                    bool isExc = (fc & 0x80) != 0;
                    bool isWrite = (fc == FC_WRITE_COIL || fc == FC_WRITE_REG || fc == FC_WRITE_MULTI_COILS || fc == FC_WRITE_MULTI_REGS);
                    bool isRead = (fc >= FC_READ_COILS && fc <= FC_READ_INPUT);
                    if (!isExc && !isWrite && !isRead) continue;
                    // An exception reply has a fixed 5 bytes: address, function code with bit 0x80
                    // set, exception code, then the two CRC bytes of the RTU frame.
                    if (isExc) { raw = new byte[5]; raw[0] = (byte)slave; raw[1] = (byte)fc;
                        for (int i = 2; i < 5; i++) { int c = sp.ReadByte(); if (c < 0) { err = "接收超时（异常帧不完整）"; return false; } raw[i] = (byte)c; }
                        return true;
                    }
                    // A write reply echoes a fixed 8 bytes: address, function code, two address
                    // bytes, two value or quantity bytes, then the two CRC bytes.
                    if (isWrite) { raw = new byte[8]; raw[0] = (byte)slave; raw[1] = (byte)fc;
                        for (int i = 2; i < 8; i++) { int c = sp.ReadByte(); if (c < 0) { err = "接收超时（响应帧不完整）"; return false; } raw[i] = (byte)c; }
                        return true;
                    }
                    // A read reply carries its own byte count. Example: count 4 makes a 9-byte
                    // frame of address, code, count, four data bytes and two CRC bytes.
                    int count = sp.ReadByte();
                    if (count < 0) { err = "接收超时（无字节计数）"; return false; }
                    raw = new byte[count + 5]; raw[0] = (byte)slave; raw[1] = (byte)fc; raw[2] = (byte)count;
                    for (int i = 3; i < count + 5; i++) { int c = sp.ReadByte(); if (c < 0) { err = "接收超时（数据帧不完整）"; return false; } raw[i] = (byte)c; }
                    return true;
                }
            }
            catch (TimeoutException) { err = "接收超时"; return false; }
            catch (Exception ex) { err = "串口错误：" + ex.Message; return false; }
        }

        // =======================================================
        // 界面刷新
        // =======================================================
        private void UpdateGrid()
        {
            // Called from both threads. Off the UI thread it re-posts itself, and it always
            // rebuilds the whole grid from the stored values.
            if (grid.InvokeRequired) { grid.BeginInvoke(new MethodInvoker(UpdateGrid)); return; }
            grid.Rows.Clear();
            if (currentValues.Count == 0) return;
            // With no selection, the display falls back to DEC.
            string fmt = (cmbFmt.SelectedItem == null) ? "DEC" : cmbFmt.SelectedItem.ToString();
            if (currentIsCoil)
            {
                for (int i = 0; i < currentValues.Count; i++)
                    grid.Rows.Add("", (currentStart + i).ToString(), currentValues[i].ToString());
            }
            else if (fmt == "FLOAT")
            {
                // FLOAT and DWORD show one row per register pair. An odd trailing register is
                // dropped; for example, 5 values give 2 rows.
                for (int i = 0; i + 1 < currentValues.Count; i += 2)
                {
                    // Register i is the high word, as for DWORD, and the 32 bits are read as an
                    // IEEE754 float: 0x41C8 and 0x0000 give 25.
                    float f = BitConverter.ToSingle(BitConverter.GetBytes((currentValues[i] << 16) | currentValues[i + 1]), 0);
                    grid.Rows.Add(ChanName(currentStart + i), (currentStart + i) + "~" + (currentStart + i + 1), f.ToString("G6"));
                }
            }
            else if (fmt == "DWORD")
            {
                for (int i = 0; i + 1 < currentValues.Count; i += 2)
                {
                    // Register i is the high word. Example: 0x0001 and 0x0002 give 65538.
                    uint v = (uint)((currentValues[i] << 16) | currentValues[i + 1]);
                    grid.Rows.Add(ChanName(currentStart + i), (currentStart + i) + "~" + (currentStart + i + 1), v.ToString());
                }
            }
            else
            {
                for (int i = 0; i < currentValues.Count; i++)
                {
                    int v = currentValues[i];
                    // HEX pads to four digits (255 shows "00FF"). SIGNED reinterprets the low 16
                    // bits (65535 shows -1). DEC shows the raw value.
                    string txt = fmt == "HEX" ? v.ToString("X4") : fmt == "SIGNED" ? ((short)v).ToString() : v.ToString();
                    grid.Rows.Add(ChanName(currentStart + i), (currentStart + i).ToString(), txt);
                }
            }
        }

        // 更新右侧 03 区参数表：
        // 03 区 17 个值全是直接数值（一个 16 位寄存器放一项值）。
        // 按选定格式展示：DEC=十进制；HEX=十六进制；SIGNED=有符号；
        // FLOAT/DWORD = 把相邻两个 16 位拼成 32 位后再解释（通常 03 区用不到）。
        private void UpdateGridAux()
        {
            // Works exactly like UpdateGrid, but for the 03 parameter table, which never holds bit
            // values.
            if (gridAux.InvokeRequired) { gridAux.BeginInvoke(new MethodInvoker(UpdateGridAux)); return; }
            gridAux.Rows.Clear();
            if (auxValues.Count == 0) return;
            string fmt = (cmbFmt.SelectedItem == null) ? "DEC" : cmbFmt.SelectedItem.ToString();
            if (fmt == "FLOAT")
            {
                // With 17 parameters, pairing stops at 16 registers, so register 16 is not shown
                // in FLOAT or DWORD mode.
                for (int i = 0; i + 1 < auxValues.Count; i += 2)
                {
                    float f = BitConverter.ToSingle(BitConverter.GetBytes((auxValues[i] << 16) | auxValues[i + 1]), 0);
                    gridAux.Rows.Add(AuxName(auxStart + i), (auxStart + i) + "~" + (auxStart + i + 1), f.ToString("G6"));
                }
            }
            else if (fmt == "DWORD")
            {
                for (int i = 0; i + 1 < auxValues.Count; i += 2)
                {
                    uint v = (uint)((auxValues[i] << 16) | auxValues[i + 1]);
                    gridAux.Rows.Add(AuxName(auxStart + i), (auxStart + i) + "~" + (auxStart + i + 1), v.ToString());
                }
            }
            else
            {
                for (int i = 0; i < auxValues.Count; i++)
                {
                    int v = auxValues[i];
                    string txt = fmt == "HEX" ? v.ToString("X4") : (fmt == "SIGNED" ? ((short)v).ToString() : v.ToString());
                    gridAux.Rows.Add(AuxName(auxStart + i), (auxStart + i).ToString(), txt);
                }
            }
        }

        /// <summary>
        /// Safe to call from the comm thread. BeginInvoke posts the append without waiting, and
        /// posted lines keep the order they were queued in.
        /// </summary>
        private void AppendLog(string text, Color color)
        {
            if (logBox.InvokeRequired)
            {
                logBox.BeginInvoke(new MethodInvoker(() => AppendLog(text, color)));
                return;
            }
            // The caret is moved to the end before the colour is set, so the colour applies to the
            // text appended next.
            logBox.SelectionStart = logBox.TextLength;
            logBox.SelectionColor = color;
            logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + text + "\n");
            logBox.ScrollToCaret();
        }

        /// <summary>
        /// Only the caption changes. Whether polling is on is tracked by pollOn, which HandleCmd
        /// sets.
        /// </summary>
        private void SetPollBtn(bool on)
        {
            if (btnPoll.InvokeRequired) { this.BeginInvoke(new MethodInvoker(() => SetPollBtn(on))); return; }
            btnPoll.Text = on ? "停止轮询" : "开始轮询";
        }

        /// <summary>
        /// Every validation failure, and the "not connected" prompt, goes through this one warning
        /// box.
        /// </summary>
        private void Msg(string text)
        {
            MessageBox.Show(this, text, "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // =======================================================
        // 读 / 轮询 / 写
        // =======================================================
        private void ReadOnce()
        {
            // Validation runs before the connection check, and the interval must be valid even for
            // a one-off read.
            int slave, fc, start, qty, interval;
            if (!TryReadParams(out slave, out fc, out start, out qty, out interval)) return;
            if (!CheckConnected()) return;
            CommCmd cmd = new CommCmd { Type = 0, Slave = slave, Fc = fc, Start = start, Qty = qty };
            Enqueue(cmd);
        }

        private void TogglePoll()
        {
            if (!CheckConnected()) return;
            // The choice depends on pollOn, which the comm thread sets only when it handles the
            // command. Two quick starts therefore both get queued, and the second replaces the
            // first.
            if (pollOn)
            {
                Enqueue(new CommCmd { Type = 3 });
            }
            else
            {
                int slave, fc, start, qty, interval;
                if (!TryReadParams(out slave, out fc, out start, out qty, out interval)) return;
                Enqueue(new CommCmd { Type = 2, Slave = slave, Fc = fc, Start = start, Qty = qty, Interval = interval });
            }
        }

        /// <summary>
        /// Parses and range-checks all write input on the UI thread, so the comm thread only
        /// receives well-formed values.
        /// </summary>
        private void WriteValues()
        {
            int slave;
            if (!int.TryParse(entSlave.Text, out slave) || slave < 1 || slave > 247) { Msg("从站地址范围 1~247"); return; }
            int waddr;
            if (!int.TryParse(entWAddr.Text, out waddr) || waddr < 0) { Msg("写地址无效"); return; }
            // The combo text is parsed as a decimal code: "06" gives 6, "16" gives 16 (0x10). Text
            // with no leading number defaults to 6.
            int wfc = FcFromText(cmbWfc.Text, FC_WRITE_REG);
            string raw = entWVal.Text.Trim();
            int[] vals;
            // Any code other than 6 or 5 takes the list branch. Code 16 is parsed as numbers;
            // every other code is parsed as on/off words.
            if (wfc == FC_WRITE_REG)
            {
                int v;
                if (!int.TryParse(raw, out v) || v < 0 || v > 65535) { Msg("寄存器值范围 0~65535"); return; }
                vals = new[] { v };
            }
            else if (wfc == FC_WRITE_COIL)
            {
                // Any text that IsOn does not recognise writes the coil off. For example, "2"
                // gives 0.
                vals = new[] { IsOn(raw) ? 1 : 0 };
            }
            else
            {
                string[] parts = raw.Split(new[] { ',' });
                List<int> list = new List<int>();
                foreach (var p in parts)
                {
                    string trim = p.Trim();
                    // Empty entries are skipped, so "1,,2" becomes two values, and a trailing
                    // comma is harmless.
                    if (trim.Length == 0) continue;
                    if (wfc == FC_WRITE_MULTI_REGS)
                    {
                        int v;
                        if (!int.TryParse(trim, out v) || v < 0 || v > 65535) { Msg("寄存器值范围 0~65535"); return; }
                        list.Add(v);
                    }
                    else
                    {
                        list.Add(IsOn(trim) ? 1 : 0);
                    }
                }
                if (list.Count == 0) { Msg("请输入要写入的值列表"); return; }
                // 123 registers and 1968 coils are the most a single Modbus RTU write request can
                // carry.
                if (wfc == FC_WRITE_MULTI_REGS && list.Count > 123) { Msg("一次最多写 123 个寄存器"); return; }
                if (wfc == FC_WRITE_MULTI_COILS && list.Count > 1968) { Msg("一次最多写 1968 个线圈"); return; }
                vals = list.ToArray();
            }
            // The connection is checked last, so input errors are reported even while
            // disconnected.
            if (!CheckConnected()) return;
            Enqueue(new CommCmd { Type = 1, Slave = slave, WFc = wfc, WAddr = waddr, WValues = vals });
        }

        private bool CheckConnected()
        {
            if (sp == null || !sp.IsOpen) { Msg("请先连接设备"); return false; }
            return true;
        }

        /// <summary>
        /// The only producer side of the command queue, shared with CommLoop under queueLock.
        /// </summary>
        private void Enqueue(CommCmd cmd) { lock (queueLock) { cmdQueue.Enqueue(cmd); } }

        // =======================================================
        // 参数解析辅助
        // =======================================================
        private bool TryReadParams(out int slave, out int fc, out int start, out int qty, out int interval)
        {
            // The out parameters are zeroed first because every early return must still assign
            // them.
            interval = qty = start = fc = slave = 0;
            // Slave addresses 1..247 are the unicast range; 0, the broadcast address, is refused.
            if (!int.TryParse(entSlave.Text, out slave) || slave < 1 || slave > 247)
            { Msg("从站地址范围 1~247"); return false; }
            // The read combo's default is 0x03 when its text has no leading number.
            fc = FcFromText(cmbFc.Text, FC_READ_HOLDING);
            if (!int.TryParse(entAddr.Text, out start) || start < 0)
            { Msg("起始地址无效"); return false; }
            if (!int.TryParse(entQty.Text, out qty))
            { Msg("数量无效"); return false; }
            // Bit reads allow 1..2000 and register reads allow 1..125, which are the Modbus limits
            // for one read request.
            if (fc == FC_READ_COILS || fc == FC_READ_DISCRETE)
            {
                if (qty < 1 || qty > 2000) { Msg("线圈数量范围 1~2000"); return false; }
            }
            else
            {
                if (qty < 1 || qty > 125) { Msg("寄存器数量范围 1~125"); return false; }
            }
            // 100 ms is the minimum, so polling never queues requests faster than that between the
            // end of one cycle and the next.
            if (!int.TryParse(entInterval.Text, out interval) || interval < 100)
            { Msg("轮询间隔最小 100ms"); return false; }
            return true;
        }

        /// <summary>
        /// Takes the text before the first space as a decimal number. A missing space, a leading
        /// space or non-numeric text gives def.
        /// </summary>
        private static int FcFromText(string text, int def)
        {
            if (string.IsNullOrEmpty(text)) return def;
            int space = text.IndexOf(' ');
            if (space <= 0) return def;
            int v;
            // The code is read as decimal on purpose, so "15" becomes 15 (0x0F).
            return int.TryParse(text.Substring(0, space), out v) ? v : def;
        }

        private static bool IsOn(string s)
        {
            // Comparison ignores case and surrounding spaces. Only "1", "on", "true" and "开" count
            // as on.
            string t = s.Trim().ToLower();
            return t == "1" || t == "on" || t == "true" || t == "开";
        }
    }
}
