/*
 * Edits the zero and full-scale correction registers of eight analog channels, held as holding
 * registers 34 to 49 with each channel's zero value first and its full-scale value right after it.
 * The constructor builds a grid with one row per channel, then reads all sixteen registers through
 * the owner form's CalibRead, decoding zero values as signed and full-scale values as unsigned.
 * The write buttons send only the cells filled in the new-value columns through CalibWriteReg, one
 * register at a time. Each written value is copied into its current-value column without reading
 * it back. Two more buttons write fixed command values to holding register 0, and the bottom
 * status label reports every result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WelvoNex
{
    // 调试标定页：操作 03 保持寄存器 地址 34~49（3号区 零点/满度修正，共 8 通道）
    internal class CalibForm : Form
    {
        /// <summary>
        /// First register of the block: channel i uses BASE_ADDR + 2i for its zero value and the
        /// next address for full scale, so the eight channels span 34 to 49.
        /// </summary>
        private const int BASE_ADDR = 34;                 // 起始地址
        /// <summary>
        /// Must match the length of Names and the number of rows LoadInitial adds, since every loop
        /// indexes both by channel number.
        /// </summary>
        private const int CH_COUNT = 8;                   // 通道数量（ch0~ch7）

        private static readonly Color C_BRAND = Color.FromArgb(16, 102, 58);
        private static readonly Color C_GREEN = Color.FromArgb(62, 132, 66);
        private static readonly Color C_RED = Color.FromArgb(198, 40, 40);
        private static readonly Color C_BG = Color.FromArgb(243, 247, 241);
        private static readonly Color C_SEL = Color.FromArgb(222, 238, 216);

        // 通道名称
        private static readonly string[] Names = new string[]
        {
            "ch0 模拟通道1", "ch1 模拟通道2", "ch2 模拟通道3", "ch3 模拟通道4",
            "ch4 模拟通道5", "ch5 模拟通道6", "ch6 模拟通道7", "ch7 / 电源电压"
        };

        /// <summary>
        /// Supplies the register access (CalibRead, CalibWriteReg) and the window icon; all device
        /// traffic in this form goes through it.
        /// </summary>
        private readonly MainForm owner;

        private DataGridView gridC;
        private Label statusLbl;

        /// <summary>
        /// The constructor reads the device at once through LoadInitial, so the owner's connection
        /// should already be open; otherwise the status line shows the read error.
        /// </summary>
        public CalibForm(MainForm owner)
        {
            this.owner = owner;
            Text = "调试标定 — 3号区零点/满度修正（地址 34~49）";
            ClientSize = new Size(820, 400);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = C_BG;
            Font = new Font("Microsoft YaHei", 9F);
            Icon = owner.Icon;

            BuildUi();
            LoadInitial();
        }

        // ---------------- 搭建界面 ----------------
        private void BuildUi()
        {
            // 顶部说明
            Panel header = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = C_BRAND };
            Label tip = new Label
            {
                Text = "3号区 零点/满度修正：零点=有符号整数（如 -536）；满度=寄存器整数（0.7539 填 7539）。" +
                       "修改“新值”后点写入。",
                ForeColor = Color.White, BackColor = C_BRAND,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                Font = new Font("Microsoft YaHei", 9F)
            };
            header.Controls.Add(tip);
            Controls.Add(header);

            // 底部状态栏
            Panel bottomStatus = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = C_BG };
            statusLbl = new Label
            {
                Text = "打开窗口自动读取；先连接设备再打开本页。",
                ForeColor = Color.FromArgb(51, 102, 51),
                BackColor = C_BG,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0)
            };
            bottomStatus.Controls.Add(statusLbl);
            Controls.Add(bottomStatus);

            // 底部工具栏
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = C_BG };
            bottom.Controls.Add(MakeBtn("读取全部", 12, 180, false, (s, e) => ReadAll()));
            bottom.Controls.Add(MakeBtn("写入选中行", 200, 130, true, (s, e) => WriteSelected()));
            bottom.Controls.Add(MakeBtn("全部写入", 338, 130, true, (s, e) => WriteAll()));

            // 调试标定过渡用按钮（橙色，与绿/红操作按钮区分）
            Button btnOpen = new Button
            {
                Text = "打开标定开关", Left = 476, Top = 8, Width = 150, Height = 27,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(230, 140, 40),
                ForeColor = Color.White, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
            };
            btnOpen.FlatAppearance.BorderSize = 1;
            btnOpen.Click += (s, e) => OpenCalibSwitch();
            bottom.Controls.Add(btnOpen);

            Button btnClear = new Button
            {
                Text = "雨量清零", Left = 634, Top = 8, Width = 150, Height = 27,
                FlatStyle = FlatStyle.Flat, BackColor = C_BRAND,
                ForeColor = Color.White, Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
            };
            btnClear.FlatAppearance.BorderSize = 1;
            btnClear.Click += (s, e) => ClearRain();
            bottom.Controls.Add(btnClear);

            Controls.Add(bottom);

            // 中间表格（最大区域）
            gridC = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("Microsoft YaHei", 9F),
                EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
            };
            gridC.DefaultCellStyle.SelectionBackColor = C_SEL;
            gridC.DefaultCellStyle.SelectionForeColor = Color.Black;

            gridC.Columns.Add("ch", "通道");
            gridC.Columns.Add("za", "零点修正地址");
            gridC.Columns.Add("zv", "零点修正(当前)");
            gridC.Columns.Add("znew", "零点(新值)");
            gridC.Columns.Add("fa", "满度修正地址");
            gridC.Columns.Add("fv", "满度修正(当前)");
            gridC.Columns.Add("fnew", "满度(新值)");

            gridC.Columns["ch"].Width = 150;
            gridC.Columns["za"].Width = 100;
            gridC.Columns["zv"].Width = 110;
            gridC.Columns["znew"].Width = 90;
            gridC.Columns["fa"].Width = 100;
            gridC.Columns["fv"].Width = 110;
            gridC.Columns["fnew"].Width = 90;

            // 只读列：通道名、地址列、当前值列；新值列可编辑
            gridC.Columns["ch"].ReadOnly = true;
            gridC.Columns["za"].ReadOnly = true;
            gridC.Columns["zv"].ReadOnly = true;
            gridC.Columns["fa"].ReadOnly = true;
            gridC.Columns["fv"].ReadOnly = true;

            // 只读当前值列视觉区分：白底 + 通道名加粗绿
            gridC.DefaultCellStyle.BackColor = Color.White;
            gridC.Columns["ch"].DefaultCellStyle.Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold);
            gridC.Columns["ch"].DefaultCellStyle.ForeColor = Color.FromArgb(51, 102, 51);

            // 当前值未知时显示 "-"
            gridC.CellFormatting += (s, e) =>
            {
                // Header cells arrive with row index -1 and are left untouched.
                if (e.RowIndex < 0) return;
                // Only the zero current-value column gets the placeholder; a null value there is
                // shown as "-".
                if (gridC.Columns[e.ColumnIndex].Name == "zv")
                {
                    if (e.Value == null) e.Value = "-";
                }
            };

            Controls.Add(gridC);
            // BringToFront puts the grid first in the z-order, so it is docked last and fills only
            // the space left by the header and the two bottom panels.
            gridC.BringToFront();
        }

        /// <summary>
        /// Primary buttons are green with bold white text and the others are white with dark
        /// regular text; all sit at vertical offset 8 in the toolbar.
        /// </summary>
        private Button MakeBtn(string text, int x, int w, bool primary, EventHandler click)
        {
            Button b = new Button
            {
                Text = text, Left = x, Top = 8, Width = w, Height = 27,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? C_GREEN : Color.White,
                ForeColor = primary ? Color.White : Color.FromArgb(40, 40, 40),
                Font = new Font("Microsoft YaHei", 9F, primary ? FontStyle.Bold : FontStyle.Regular),
            };
            b.FlatAppearance.BorderSize = 1;
            b.Click += click;
            return b;
        }

        // ---------------- 初始填充表格 ----------------
        private void LoadInitial()
        {
            for (int i = 0; i < CH_COUNT; i++)
            {
                // Worked example: channel 3 gives 34 + 3*2 = 40 for zero and 41 for full scale,
                // and channel 7 ends the block at 48 and 49.
                int za = BASE_ADDR + i * 2;       // 零点修正地址
                int fa = za + 1;                  // 满度修正地址（下一行）
                // Cell order follows the columns ch, za, zv, znew, fa, fv, fnew; the new-value
                // cells start empty, so nothing is written until the user types a value.
                gridC.Rows.Add(Names[i], za.ToString(), "-", "", fa.ToString(), "-", "");
            }
            ReadAll();
        }

        // ---------------- 读取全部 34~49 ----------------
        private void ReadAll()
        {
            statusLbl.ForeColor = Color.FromArgb(102, 102, 102);
            statusLbl.Text = "读取中…";
            // Lets the status label repaint before CalibRead, which returns its result directly
            // and so holds the UI thread until the device answers.
            Application.DoEvents();

            string error;
            // Sixteen registers cover addresses 34 to 49; a null list means the read failed, and
            // the grid then keeps its previous values.
            List<int> data = owner.CalibRead(BASE_ADDR, 16, out error);
            if (data == null)
            {
                statusLbl.ForeColor = C_RED;
                statusLbl.Text = "读取失败：" + error;
                return;
            }
            for (int i = 0; i < CH_COUNT; i++)
            {
                // List index i*2 corresponds to address 34 + i*2, so the list offsets line up with
                // the channel layout.
                int zIdx = i * 2;                       // 寄存器数组里零点修正的下标
                int fIdx = i * 2 + 1;                   // 寄存器数组里满度修正的下标
                string zStr = "-";
                string fStr = "-";
                // A shorter reply leaves the missing channels showing "-" instead of throwing.
                if (zIdx < data.Count)
                    zStr = ((short)data[zIdx]).ToString();    // 有符号解释
                if (fIdx < data.Count)
                    fStr = data[fIdx].ToString();             // 无符号
                // Columns are addressed by index here: 2 is zv and 5 is fv.
                gridC.Rows[i].Cells[2].Value = zStr;   // zv 当前值列
                gridC.Rows[i].Cells[5].Value = fStr;   // fv 当前值列
            }
            statusLbl.ForeColor = Color.FromArgb(51, 102, 51);
            // Math.Min caps the reported count at 16 even if the list holds more entries.
            statusLbl.Text = "读取成功：" + Math.Min(data.Count, 16) + " 个寄存器（地址 " +
                             BASE_ADDR + "~" + (BASE_ADDR + 15) + "）";
        }

        // ---------------- 打开标定开关（03 区地址 0 写 808，用于调试标定） ----------------
        private void OpenCalibSwitch()
        {
            string error;
            // Writes the fixed value 808 to holding register 0, the same register ClearRain
            // writes; the usage guide asks for this step before calibration values are changed.
            if (!owner.CalibWriteReg(0, 808, out error))
            {
                statusLbl.ForeColor = C_RED;
                statusLbl.Text = "打开标定开关失败：" + error;
                return;
            }
            statusLbl.ForeColor = Color.FromArgb(51, 102, 51);
            statusLbl.Text = "标定开关已打开（03 区地址 0 写入 808）";
        }

        // ---------------- 雨量清零（03 区地址 0 写 9999，把雨量累计值清零） ----------------
        private void ClearRain()
        {
            string error;
            // Sends 9999 to holding register 0; the grid is not changed, only the status line.
            if (!owner.CalibWriteReg(0, 9999, out error))
            {
                statusLbl.ForeColor = C_RED;
                statusLbl.Text = "雨量清零失败：" + error;
                return;
            }
            statusLbl.ForeColor = Color.FromArgb(51, 102, 51);
            statusLbl.Text = "雨量已清零（03 区地址 0 写入 9999）";
        }

        // ---------------- 写入选中行（写零点、满度；可能一次写一个或两个） ----------------
        private void WriteSelected()
        {
            // CurrentRow is null when the grid has no current cell.
            if (gridC.CurrentRow == null)
            {
                statusLbl.Text = "请先选中一行";
                return;
            }
            DataGridViewRow row = gridC.CurrentRow;
            // Rows are added in channel order and cannot be added or deleted, so the row index is
            // the channel number.
            int ch = row.Index;
            int za = BASE_ADDR + ch * 2;    // 零点地址
            int fa = za + 1;                // 满度地址
            bool wroteAny = false;

            // 零点 = 有符号、任意可写；满度 = 0~65535；都写 2 字节即可（short 强转 ushort 同比特）
            string zNewStr = (row.Cells["znew"].Value ?? "").ToString().Trim();
            if (zNewStr.Length > 0)
            {
                short zv;
                // short.TryParse accepts only -32768 to 32767; anything outside that range, or
                // text that is not a number, stops the method before any register is written.
                if (!short.TryParse(zNewStr, out zv))
                {
                    statusLbl.ForeColor = C_RED;
                    statusLbl.Text = "零点新值无效（有符号 16 位整数，如 -536）";
                    return;
                }
                string error;
                // The cast to ushort keeps the bit pattern: -536 is sent as 65000, which ReadAll
                // turns back into -536.
                if (!owner.CalibWriteReg(za, (ushort)zv, out error))
                {
                    statusLbl.ForeColor = C_RED;
                    statusLbl.Text = "零点写入失败：" + error;
                    return;
                }
                // The grid is updated from the typed value, not from a fresh read.
                row.Cells["zv"].Value = zv.ToString();   // 当前值 = 新值
                row.Cells["znew"].Value = "";
                wroteAny = true;
            }

            string fNewStr = (row.Cells["fnew"].Value ?? "").ToString().Trim();
            if (fNewStr.Length > 0)
            {
                int fv;
                // If the full-scale text fails here, a zero value written just before stays
                // written and already shows in its current-value cell; the method returns with the
                // error.
                if (!int.TryParse(fNewStr, out fv) || fv < 0 || fv > 65535)
                {
                    statusLbl.ForeColor = C_RED;
                    statusLbl.Text = "满度新值无效（0~65535，如 7539 表示 0.7539）";
                    return;
                }
                string error;
                // Full scale is stored as an integer count; a factor of 0.7539 is entered and sent
                // as 7539.
                if (!owner.CalibWriteReg(fa, fv, out error))
                {
                    statusLbl.ForeColor = C_RED;
                    statusLbl.Text = "满度写入失败：" + error;
                    return;
                }
                row.Cells["fv"].Value = fv.ToString();
                row.Cells["fnew"].Value = "";
                wroteAny = true;
            }

            // The grey text marks the case where the row had neither new value filled in.
            statusLbl.ForeColor = wroteAny ? Color.FromArgb(51, 102, 51) : Color.FromArgb(120, 120, 120);
            statusLbl.Text = wroteAny ? "写入成功（" + Names[ch] + "）" : "该行没有填写新值";
        }

        // ---------------- 全部写入（把所有已填写新值的行依次写入） ----------------
        private void WriteAll()
        {
            // Counts registers, not rows: two rows with both values filled give 4.
            int written = 0;
            // Despite its name, this ends up holding the most recent failure, because each failure
            // overwrites it.
            string firstError = null;

            for (int ch = 0; ch < CH_COUNT; ch++)
            {
                DataGridViewRow row = gridC.Rows[ch];
                int za = BASE_ADDR + ch * 2;
                int fa = za + 1;

                string zNewStr = (row.Cells["znew"].Value ?? "").ToString().Trim();
                string fNewStr = (row.Cells["fnew"].Value ?? "").ToString().Trim();

                if (zNewStr.Length > 0)
                {
                    short zv;
                    if (!short.TryParse(zNewStr, out zv))
                    {
                        firstError = Names[ch] + " 零点新值无效";
                        // continue jumps to the next channel, so a failed zero value also leaves
                        // that row's full-scale value unwritten and its text in place.
                        continue;
                    }
                    string error;
                    if (!owner.CalibWriteReg(za, (ushort)zv, out error))
                    {
                        firstError = Names[ch] + " 零点：" + error;
                        continue;
                    }
                    row.Cells["zv"].Value = zv.ToString();
                    row.Cells["znew"].Value = "";
                    written++;
                }
                if (fNewStr.Length > 0)
                {
                    int fv;
                    if (!int.TryParse(fNewStr, out fv) || fv < 0 || fv > 65535)
                    {
                        firstError = Names[ch] + " 满度新值无效";
                        continue;
                    }
                    string error;
                    if (!owner.CalibWriteReg(fa, fv, out error))
                    {
                        firstError = Names[ch] + " 满度：" + error;
                        continue;
                    }
                    row.Cells["fv"].Value = fv.ToString();
                    row.Cells["fnew"].Value = "";
                    written++;
                }
            }

            // Any failure, even when other registers were written, shows the red partial-failure
            // message together with the success count.
            if (firstError == null)
            {
                statusLbl.ForeColor = Color.FromArgb(51, 102, 51);
                statusLbl.Text = "全部写入完成，共写 " + written + " 个寄存器";
            }
            else
            {
                statusLbl.ForeColor = C_RED;
                statusLbl.Text = "部分失败：" + firstError + "（已成功 " + written + " 个）";
            }
        }
    }
}
