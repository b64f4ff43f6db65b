/*
 * Edits the eight-bit channel mask held in holding register 14, where each set bit disables one
 * sensor group. Each check box stands for one bit, and any change recomputes the combined value
 * through CalcValue and shows it in decimal and hex. Reading loads register 14 through the owner's
 * CalibRead and ticks the boxes to match. Writing first sends the unlock value 808 to register 0
 * and only then writes the mask, stopping at the first step that fails.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WelvoNex
{
    // 配置字页：勾选屏蔽位，自动计算写入 03 区 地址 14 的配置值（前置写地址 0 的 808 解锁）
    // 位定义：bit0 温湿度=1 / bit1 照度=2 / bit2 气压=4 / bit3 CO2=8 / bit4 雨量=16 /
    //            bit5 预留=32 / bit6 预留=64 / bit7 打包组(模拟量+PT100+电源)=128
    // 规则：屏蔽=1，不屏蔽=0；值 0 表示全部开启
    internal class ConfigForm : Form
    {
        /// <summary>
        /// Apart from the unlock write to register 0, this is the only register the form reads or
        /// writes.
        /// </summary>
        private const int CONFIG_ADDR = 14;  // 配置字寄存器地址（03 区）

        private static readonly Color C_BRAND = Color.FromArgb(16, 102, 58);
        private static readonly Color C_GREEN = Color.FromArgb(62, 132, 66);
        private static readonly Color C_RED = Color.FromArgb(198, 40, 40);
        private static readonly Color C_BG = Color.FromArgb(243, 247, 241);

        // bit 说明文案
        private static readonly string[] ItemTexts = new string[]
        {
            "温湿度",
            "照度（照度高、照度低）",
            "大气压力",
            "CO₂（二氧化碳）",
            "翻斗雨量",
            "预留位（置 1 无效果）",
            "预留位（置 1 无效果）",
            "模拟量 CH0~CH5 + PT100 + 电源电压（打包组）"
        };
        /// <summary>
        /// Bits[i] is 2 to the power i and lines up with ItemTexts[i] and chks[i]; all three loops
        /// assume eight entries.
        /// </summary>
        private static readonly int[] Bits = { 1, 2, 4, 8, 16, 32, 64, 128 };

        private readonly MainForm owner;
        /// <summary>
        /// Filled in BuildUi and read by CalcValue and SetValue, so BuildUi must run before
        /// ReadCurrent, as the constructor ensures.
        /// </summary>
        private CheckBox[] chks = new CheckBox[8];
        private Label valLbl;
        private Label statusLbl;

        public ConfigForm(MainForm owner)
        {
            this.owner = owner;
            Text = "配置字 — 通道屏蔽配置（03 区地址 14）";
            ClientSize = new Size(700, 580);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = C_BG;
            Font = new Font("Microsoft YaHei", 9F);
            Icon = owner.Icon;

            BuildUi();
            ReadCurrent();
        }

        // ---------------- 搭建界面 ----------------
        private void BuildUi()
        {
            // 顶部标题
            Panel header = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = C_BRAND };
            Label title = new Label
            {
                Text = "配置字（03 区地址 14）  ——  勾选 = 屏蔽该通道，自动生成配置值", ForeColor = Color.White, BackColor = C_BRAND,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                Font = new Font("Microsoft YaHei", 10F, FontStyle.Bold)
            };
            header.Controls.Add(title);
            Controls.Add(header);

            // 说明文本
            Label note = new Label
            {
                Text = "规则：bit=1 屏蔽，bit=0 启用。常用值参考：0=全部开启；10=屏蔽照度+CO₂；" +
                       "106=屏蔽照度+CO₂（bit5/6 预留）；149=屏蔽温湿度+气压+雨量+模拟量打包组。\r\n" +
                       "写入时自动先向 03 区地址 0 写 808 解锁，再写地址 14 配置值。",
                Left = 20, Top = 50, Width = 660, Height = 58,
                ForeColor = Color.FromArgb(80, 90, 80),
                Font = new Font("Microsoft YaHei", 8.5F)
            };
            Controls.Add(note);

            // 8 个 CheckBox：从上到下显示 bit0~bit7
            int top = 114;
            for (int i = 0; i < 8; i++)
            {
                chks[i] = new CheckBox
                {
                    Text = "bit" + i + "（" + Bits[i] + "）   " + ItemTexts[i],
                    Left = 24, Top = top, AutoSize = true,
                    Font = new Font("Microsoft YaHei", 9.5F),
                    ForeColor = Color.FromArgb(40, 40, 40)
                };
                // Every tick or untick, whether by hand or through SetValue, refreshes the value
                // label.
                chks[i].CheckedChanged += (s, e) => UpdateVal();
                Controls.Add(chks[i]);
                // Rows are 36 pixels apart: starting at 114, the eight boxes leave top at 402, so
                // the value label sits at 414, the status line at 454 and the buttons at 494,
                // ending at 524 inside the 580-pixel client height.
                top += 36;
            }

            // 配置值显示
            valLbl = new Label
            {
                Text = "配置值：0（0x00）", Left = 24, Top = top + 12, Width = 650, Height = 34,
                Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold),
                ForeColor = C_BRAND
            };
            Controls.Add(valLbl);

            // 状态提示
            statusLbl = new Label
            {
                Text = "", Left = 24, Top = top + 52, Width = 650, Height = 24,
                Font = new Font("Microsoft YaHei", 9F),
                ForeColor = Color.FromArgb(51, 102, 51)
            };
            Controls.Add(statusLbl);

            // 按钮
            Button btnRead = MakeBtn("读取当前配置", 24, top + 92, 150);
            btnRead.Click += (s, e) => ReadCurrent();
            Controls.Add(btnRead);

            Button btnWrite = MakeBtn("写入配置值", 190, top + 92, 150);
            btnWrite.BackColor = C_GREEN;
            btnWrite.ForeColor = Color.White;
            btnWrite.Click += (s, e) => WriteCurrent();
            Controls.Add(btnWrite);

            Button btnClose = MakeBtn("关闭", 566, top + 92, 110);
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);
        }

        private Button MakeBtn(string text, int x, int y, int w)
        {
            Button b = new Button
            {
                Text = text, Left = x, Top = y, Width = w, Height = 30,
                FlatStyle = FlatStyle.Flat, BackColor = Color.White,
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold),
            };
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        // ---------------- 工具 ----------------
        private int CalcValue()
        {
            int v = 0;
            for (int i = 0; i < 8; i++)
                if (chks[i].Checked) v |= Bits[i];
            return v;
        }

        private void UpdateVal()
        {
            int v = CalcValue();
            string mode = (v == 0) ? "全部开启" : "屏蔽中";
            // X2 pads to at least two hex digits, so 10 shows as 0x0A and 149 as 0x95.
            valLbl.Text = "配置值：" + v + "（0x" + v.ToString("X2") + "，" + mode + "）";
        }

        private void SetValue(int v)
        {
            for (int i = 0; i < 8; i++)
                chks[i].Checked = ((v & Bits[i]) != 0);
            // The explicit call keeps the label in step even when no box changed state and so no
            // CheckedChanged event fired.
            UpdateVal();
        }

        private void ReadCurrent()
        {
            statusLbl.ForeColor = Color.FromArgb(102, 102, 102);
            statusLbl.Text = "读取中…";
            // Lets the status label repaint before the read, which holds the UI thread until it
            // returns.
            Application.DoEvents();

            string error;
            List<int> data = owner.CalibRead(CONFIG_ADDR, 1, out error);
            // A null list and an empty list both count as failure, and the boxes keep their
            // previous state.
            if (data == null || data.Count < 1)
            {
                statusLbl.ForeColor = C_RED;
                statusLbl.Text = "读取失败：" + error;
                return;
            }
            SetValue(data[0]);
            statusLbl.ForeColor = Color.FromArgb(51, 102, 51);
            statusLbl.Text = "已读取当前配置字：" + data[0] + "（0x" + data[0].ToString("X2") + "）";
        }

        private void WriteCurrent()
        {
            int v = CalcValue();
            string error;
            // The unlock write must succeed first; if it fails, register 14 is never written.
            if (!owner.CalibWriteReg(0, 808, out error))
            {
                statusLbl.ForeColor = C_RED;
                statusLbl.Text = "写地址 0（解锁 808）失败：" + error;
                return;
            }
            // The status text tells the two failures apart, because at this point the unlock has
            // already been sent.
            if (!owner.CalibWriteReg(CONFIG_ADDR, v, out error))
            {
                statusLbl.ForeColor = C_RED;
                statusLbl.Text = "解锁成功，但写入配置值失败：" + error;
                return;
            }
            statusLbl.ForeColor = Color.FromArgb(51, 102, 51);
            statusLbl.Text = "写入成功：03 区地址 0 = 808（解锁），地址 14 = " + v +
                             "（0x" + v.ToString("X2") + "）";
        }
    }
}
