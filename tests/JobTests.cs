/*
 * One test for each job the program offers, through MainForm and the dialogs it opens, against the
 * mainboard stand-in, then the error paths those jobs rest on.
 */
using System.Linq;
using System.Windows.Forms;
using DeviceStub;
using Xunit;

namespace WelvoNex.Tests
{
    /// <summary>
    /// Every test in this class shares one DeviceFixture, so the same ModbusSlave keeps its coils
    /// and registers from test to test; a test that depends on a value sets it on dev first.
    /// </summary>
    [Collection("device")]
    public class JobTests
    {
        /// <summary>
        /// The slave object the fixture serves; tests write its arrays directly to seed the device
        /// and read them back to check what a write changed.
        /// </summary>
        private readonly ModbusSlave dev;
        public JobTests(DeviceFixture fixture) { dev = fixture.Slave; }

        [Fact]
        public void StartRefreshConnectAndDisconnect()
        {
            using (Ui ui = new Ui())
            {
                Assert.Equal("北京昆仑志成 · 大棚主板 Modbus RTU 调试工具 V1.0", ui.Main.Text);
                // The Ui constructor has already connected, so the refresh must keep the linked
                // port in the list, and the log must still hold the connect line.
                Ui.Click((Button)Ui.Find(ui.Main, "刷新"));
                Assert.Contains(DeviceFixture.Port, ui.Combo("cmbPort").Items.Cast<string>());
                Assert.Contains("已连接 " + DeviceFixture.Port + " @ 9600bps", ui.Log);
                // While connected, the connect button disconnects.
                Ui.Click(ui.Field<Button>("btnConnect"));
                Assert.Equal("● 未连接", ui.Field<Label>("statusLbl").Text);
                Assert.Contains("已断开连接", ui.Log);

                // Selecting the no-port placeholder must make the connect click open a "参数错误"
                // dialog and leave the form disconnected; Ui.Dispose then skips its disconnect
                // click because the button no longer reads "断开连接".
                ui.Combo("cmbPort").Items.Add("（未检测到串口）");
                ui.Combo("cmbPort").SelectedItem = "（未检测到串口）";
                Ui.Modal(() => Ui.Click(ui.Field<Button>("btnConnect")), f => Assert.Equal("参数错误", f.Text));
                Assert.Equal("● 未连接", ui.Field<Label>("statusLbl").Text);
            }
        }

        [Fact]
        public void ReadOnceShowsNamedValuesAndFrames()
        {
            using (Ui ui = new Ui())
            {
                ui.Read("04 读输入寄存器", 0, 16);
                Assert.Equal("ch0", ui.Column("grid", 0)[0]);
                Assert.Equal("心跳包", ui.Column("grid", 0)[15]);
                // Only the first 15 registers are compared, because Answer rewrites InputRegs[15]
                // with the seconds since start on every request, so the heartbeat can move between
                // the read and this check.
                Assert.Equal(dev.InputRegs.Take(15).Select(v => v.ToString()), ui.Column("grid", 2).Take(15));
                Assert.Contains("TX 01 04 00 00 00 10 F1 C6", ui.Log);
                // 0x20 is the byte count, 32 bytes for 16 registers of 2 bytes each.
                Assert.Contains("RX 01 04 20 ", ui.Log);

                ui.Read("02 读离散输入", 0, 8);
                // The stub's 8 discrete inputs come back as one data byte, so exactly 8 rows of
                // "1"/"0" in address order; bit rows carry no channel name.
                Assert.Equal(dev.Inputs.Select(b => b ? "1" : "0"), ui.Column("grid", 2));
                Assert.Equal(new[] { "", "" }, ui.Column("grid", 0).Take(2));
            }
        }

        [Fact]
        public void ReadErrorsAreLogged()
        {
            using (Ui ui = new Ui())
            {
                // 60 + 1 > 50 holding registers, so the stub answers exception 02.
                ui.Read("03 读保持寄存器", 60, 1);
                Assert.Contains("解析失败：设备异常码 02：非法数据地址", ui.Log);

                // The stub ignores frames not addressed to slave 1, so no reply comes; Ui.Read
                // would wait for a "读取成功(03)" that never appears, hence the direct click and the
                // longer wait for the timeout log.
                ui.Text("entSlave").Text = "9";
                Ui.Click(ui.Field<Button>("btnRead"));
                Ui.Wait(() => ui.Log.Contains("RX 无数据(03)"), 8000);
                Assert.Contains("RX 无数据：接收超时", ui.Log);
            }
        }

        [Fact]
        public void BadReadInputIsRefusedWithoutSending()
        {
            using (Ui ui = new Ui())
            {
                // Each case first restores all three fields to valid values and then breaks one:
                // slave 0, quantity 126 and interval 99 must each open a "参数错误" dialog.
                foreach (string[] c in new[] { new[] { "entSlave", "0" }, new[] { "entQty", "126" }, new[] { "entInterval", "99" } })
                {
                    ui.Text("entSlave").Text = "1"; ui.Text("entQty").Text = "16"; ui.Text("entInterval").Text = "1000";
                    ui.Text(c[0]).Text = c[1];
                    Ui.Modal(() => Ui.Click(ui.Field<Button>("btnRead")), f => Assert.Equal("参数错误", f.Text));
                }
                // Pumps pending messages so any log line a send would add is in place before
                // checking that nothing was sent.
                Application.DoEvents();
                Assert.DoesNotContain("TX", ui.Log);
            }
        }

        [Fact]
        public void PollRepeatsUntilStopped()
        {
            using (Ui ui = new Ui())
            {
                ui.Text("entInterval").Text = "100";
                Button poll = ui.Field<Button>("btnPoll");
                Ui.Click(poll);
                // Waits for three identical read requests built from the fresh form's read fields,
                // 100 ms apart.
                Ui.Wait(() => ui.Count("TX 01 04 00 00 00 10") >= 3);
                Assert.Equal("停止轮询", poll.Text);
                Ui.Click(poll);
                Ui.Wait(() => ui.Log.Contains("已停止轮询"));
                Assert.Equal("开始轮询", poll.Text);
                int sent = ui.Count("TX 01 04");
                // After stopping, four intervals pass with messages pumped; the request count must
                // not grow.
                System.Threading.Thread.Sleep(400); Application.DoEvents();
                Assert.Equal(sent, ui.Count("TX 01 04"));
            }
        }

        [Fact]
        public void DisplayFormatsRedrawBothGrids()
        {
            using (Ui ui = new Ui())
            {
                // 16840 is 0x41C8, so registers 20..23 hold 0x41C8, 0, 0xFFFF, 1.
                ui.Write("16 写多个寄存器", 20, "16840,0,65535,1");
                ui.Read("03 读保持寄存器", 20, 4);
                ComboBox fmt = ui.Combo("cmbFmt");
                fmt.SelectedItem = "HEX";
                Assert.Equal(new[] { "41C8", "0000", "FFFF", "0001" }, ui.Column("grid", 2));
                // Row 2 of the parameter table is holding register 2, which the stub starts at
                // 9600 = 0x2580, so a format change redraws that grid too.
                Assert.Equal("2580", ui.Column("gridAux", 2)[2]);
                fmt.SelectedItem = "SIGNED";
                Assert.Equal("-1", ui.Column("grid", 2)[2]);
                fmt.SelectedItem = "DWORD";
                // DWORD joins each pair with the lower address as the high word: 0x41C8 << 16 | 0
                // = 1103626240 and 0xFFFF << 16 | 1 = 4294901761.
                Assert.Equal(new[] { "1103626240", "4294901761" }, ui.Column("grid", 2));
                fmt.SelectedItem = "FLOAT";
                // 0x41C80000 read as an IEEE single is 25.0, shown as "25", and the row's address
                // column names both registers, "20~21".
                Assert.Equal("25", ui.Column("grid", 2)[0]);
                Assert.Equal("20~21", ui.Column("grid", 1)[0]);
                // The 17-register parameter table is expected to show 8 pairs, leaving the odd
                // last register out.
                Assert.Equal(8, ui.Column("gridAux", 2).Length);
                fmt.SelectedItem = "DEC";
            }
        }

        [Fact]
        public void ParameterTableFollowsEveryRead()
        {
            using (Ui ui = new Ui())
            {
                // Set on the device only, so the table can get 321 solely from the 03 read that
                // follows the 04 read.
                dev.Holding[13] = 321;
                ui.Read("04 读输入寄存器", 0, 16);
                Assert.Equal(17, ui.Column("gridAux", 0).Length);
                Assert.Equal("照度系数", ui.Column("gridAux", 0)[13]);
                Assert.Equal("321", ui.Column("gridAux", 2)[13]);
                // 0x11 = 17 registers from address 0, the whole parameter table.
                Assert.Contains("TX 01 03 00 00 00 11", ui.Log);
            }
        }

        [Fact]
        public void StatusReadDrivesRelayButtonsAndTheBitGrid()
        {
            using (Ui ui = new Ui())
            {
                dev.Coils[0] = false; dev.Coils[1] = true;
                ((CheckBox)Ui.Find(ui.Main, "同时读01/02状态")).Checked = true;
                // 跨线程改控件要抛异常，就像在调试器下那样
                Control.CheckForIllegalCrossThreadCalls = true;
                try
                {
                    ui.Read("04 读输入寄存器", 0, 1);
                    // Ui.Read waits only for the 03 read, so this waits for the discrete-input
                    // read as well.
                    Ui.Wait(() => ui.Log.Contains("读取成功(02)"));
                }
                finally { Control.CheckForIllegalCrossThreadCalls = false; }
                Assert.Equal("继电器1：关 OFF", ui.Field<Button>("btnRelay1").Text);
                Assert.Equal("继电器2：开 ON", ui.Field<Button>("btnRelay2").Text);
                Assert.Equal(dev.Inputs.Select(b => b ? "1" : "0"), ui.Column("grid02", 1));
            }
        }

        [Fact]
        public void WritesReachTheDevice()
        {
            using (Ui ui = new Ui())
            {
                ui.Write("05 写单个线圈", 3, "on");
                Assert.True(dev.Coils[3]);
                ui.Write("06 写单个寄存器", 25, "1234");
                Assert.Equal(1234, dev.Holding[25]);
                ui.Write("15 写多个线圈", 4, "1,0,1");
                Assert.Equal(new[] { true, false, true }, dev.Coils.Skip(4).Take(3));
                ui.Write("16 写多个寄存器", 26, "7,8,9");
                Assert.Equal(new[] { 7, 8, 9 }, dev.Holding.Skip(26).Take(3));
                Assert.Contains("写入成功：3 项（16 写多个寄存器，地址 26）", ui.Log);

                // 70 is past the stub's 50 holding registers, so the device returns exception 02.
                ui.Write("06 写单个寄存器", 70, "1");
                Assert.Contains("写入失败：设备异常码 02：非法数据地址", ui.Log);
                // 06 is still selected from the previous write; 70000 does not fit a 16-bit
                // register and must be refused with a dialog.
                ui.Text("entWVal").Text = "70000";
                Ui.Modal(() => Ui.Click(ui.Field<Button>("btnWrite")), f => Assert.Equal("参数错误", f.Text));
            }
        }

        [Fact]
        public void RelayButtonsToggleTheirCoils()
        {
            using (Ui ui = new Ui())
            {
                dev.Coils[0] = false; dev.Coils[1] = false;
                // Only coil 1 may change; coil 0 stays off.
                Ui.Click(ui.Field<Button>("btnRelay2"));
                Assert.True(dev.Coils[1]);
                Assert.False(dev.Coils[0]);
                Assert.Equal("继电器2：开 ON", ui.Field<Button>("btnRelay2").Text);
                Ui.Click(ui.Field<Button>("btnRelay2"));
                Assert.False(dev.Coils[1]);
                Ui.Click(ui.Field<Button>("btnRelay1"));
                Assert.True(dev.Coils[0]);
            }
        }

        [Fact]
        public void AboutBoxOpens()
        {
            using (Ui ui = new Ui())
                Ui.Modal(() => Ui.Click((Button)Ui.Find(ui.Main, "关于本软件")), f => Assert.Equal("关于本软件", f.Text));
        }

        [Fact]
        public void CalibrationReadsWritesAndSendsCommands()
        {
            // 65000 in zero-point register 34 must show as 65000 - 65536 = -536; register 40 and
            // rain counter 55 are checked again later.
            dev.Holding[34] = 65000; dev.Holding[35] = 7539; dev.Holding[40] = 5;
            dev.InputRegs[14] = 55;
            using (Ui ui = new Ui())
                Ui.Modal(() => Ui.Click((Button)Ui.Find(ui.Main, "调试标定")), f =>
                {
                    DataGridView g = Ui.Private<DataGridView>(f, "gridC");
                    Label status = Ui.Private<Label>(f, "statusLbl");
                    Assert.Equal("-536", g.Rows[0].Cells["zv"].Value);
                    Assert.Equal("7539", g.Rows[0].Cells["fv"].Value);

                    // Row n's zero point is holding 34 + 2n and its full scale 35 + 2n; row 1 goes
                    // to 36 and 37, and -12 is stored as 65536 - 12 = 65524.
                    g.Rows[1].Cells["znew"].Value = "-12"; g.Rows[1].Cells["fnew"].Value = "9000";
                    g.CurrentCell = g.Rows[1].Cells[0];
                    ((Button)Ui.Find(f, "写入选中行")).PerformClick();
                    Assert.Equal(new[] { 65524, 9000 }, dev.Holding.Skip(36).Take(2));
                    Assert.Equal("写入成功（ch1 模拟通道2）", status.Text);

                    // An unparsable zero point must stop the row write, leaving register 40 at 5.
                    g.Rows[3].Cells["znew"].Value = "abc";
                    g.CurrentCell = g.Rows[3].Cells[0];
                    ((Button)Ui.Find(f, "写入选中行")).PerformClick();
                    Assert.StartsWith("零点新值无效", status.Text);
                    Assert.Equal(5, dev.Holding[40]);

                    g.Rows[3].Cells["znew"].Value = "";
                    g.Rows[2].Cells["fnew"].Value = "8000"; g.Rows[7].Cells["znew"].Value = "-1";
                    ((Button)Ui.Find(f, "全部写入")).PerformClick();
                    // Row 2's full scale lands in 35 + 4 = 39, and row 7's zero point -1 in 34 +
                    // 14 = 48 as 65535.
                    Assert.Equal("全部写入完成，共写 2 个寄存器", status.Text);
                    Assert.Equal(8000, dev.Holding[39]);
                    Assert.Equal(65535, dev.Holding[48]);

                    ((Button)Ui.Find(f, "打开标定开关")).PerformClick();
                    Assert.Equal(808, dev.Holding[0]);
                    ((Button)Ui.Find(f, "雨量清零")).PerformClick();
                    Assert.Equal(9999, dev.Holding[0]);
                    Assert.Equal(0, dev.InputRegs[14]);
                });
        }

        [Fact]
        public void ConfigurationWordReadsAndWrites()
        {
            // 10 = 0b00001010, so bits 1 and 3 must show checked, with the low bit in the first
            // box.
            dev.Holding[14] = 10;
            using (Ui ui = new Ui())
                Ui.Modal(() => Ui.Click((Button)Ui.Find(ui.Main, "配置字")), f =>
                {
                    CheckBox[] chks = Ui.Private<CheckBox[]>(f, "chks");
                    Assert.Equal(new[] { false, true, false, true, false, false, false, false }, chks.Select(c => c.Checked));
                    Assert.Equal("配置值：10（0x0A，屏蔽中）", Ui.Private<Label>(f, "valLbl").Text);

                    dev.Holding[0] = 0;
                    // Bits 0 and 7 give 1 + 128 = 129.
                    chks[1].Checked = false; chks[3].Checked = false; chks[0].Checked = true; chks[7].Checked = true;
                    ((Button)Ui.Find(f, "写入配置值")).PerformClick();
                    Assert.Equal(808, dev.Holding[0]);
                    Assert.Equal(129, dev.Holding[14]);
                    // 0x0328 = 808 must go to register 0 before 0x81 = 129 goes to register 14
                    // (0x0E); the log order proves the sequence.
                    Assert.True(ui.Log.IndexOf("TX 01 06 00 00 03 28") < ui.Log.IndexOf("TX 01 06 00 0E 00 81"));
                });
        }

        [Fact]
        public void HelpWindowShowsTheGuide()
        {
            using (Ui ui = new Ui())
                Ui.Modal(() => Ui.Click((Button)Ui.Find(ui.Main, "使用说明")), f =>
                    Assert.Contains("【软件功能】", f.Controls.OfType<RichTextBox>().Single().Text));
        }
    }
}
