/*
 * Shows a fixed usage guide in a read-only rich text box, with a green title bar on top and a
 * footer that holds a close button. The constructor builds the whole window. The guide text is a
 * compile-time constant, so the window always shows the same text and needs no device connection.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelvoNex
{
    // 使用说明窗口：品牌绿交互 + 微软雅黑 + 关闭按钮淡绿
    internal class HelpForm : Form
    {
        /// <summary>
        /// These colour values are the same ones the calibration and configuration forms use, so
        /// the windows match.
        /// </summary>
        private static readonly Color C_BRAND = Color.FromArgb(16, 102, 58);
        private static readonly Color C_GREEN = Color.FromArgb(62, 132, 66);
        private static readonly Color C_BG = Color.FromArgb(243, 247, 241);

        /// <summary>
        /// The caller passes its own icon; a null icon leaves the form's default icon in place.
        /// </summary>
        public HelpForm(Icon appIcon)
        {
            Text = "使用说明 — 北京昆仑志成 大棚主板 Modbus RTU 调试工具 V1.0";
            ClientSize = new Size(700, 700);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = C_BG;
            // The form font applies to the footer; the text box and the title label set their own
            // fonts.
            Font = new Font("Microsoft YaHei", 9F);
            if (appIcon != null) Icon = appIcon;

            // 中间正文区（滚动文本框）
            RichTextBox rtb = new RichTextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
                BackColor = Color.White, Font = new Font("Microsoft YaHei", 9.5f),
                ScrollBars = RichTextBoxScrollBars.Vertical,
                DetectUrls = false, WordWrap = false,
                Padding = new Padding(10, 10, 10, 10)
            };
            // The guide is assigned as plain text, so its line breaks and spacing appear exactly
            // as typed with no rich formatting; with WordWrap off, the aligned table rows stay on
            // one line each.
            rtb.Text = Content;
            // Because the text box is added first, it stays at the front of the z-order and is
            // docked last, so it fills the area between header and footer without a BringToFront
            // call.
            Controls.Add(rtb);

            // 底部按钮栏
            Panel footer = new Panel
            {
                Dock = DockStyle.Bottom, Height = 46, BackColor = C_BG
            };
            // Left 590 plus width 90 puts the button's right edge at 680, 20 pixels inside the
            // 700-pixel client width.
            Button closeBtn = new Button
            {
                Text = "关闭", Left = 590, Top = 8, Width = 90, Height = 27,
                FlatStyle = FlatStyle.Flat,
                BackColor = C_GREEN, ForeColor = Color.White,
                Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
            };
            closeBtn.FlatAppearance.BorderSize = 1;
            // Close disposes a form shown modelessly; a form shown with ShowDialog is only hidden,
            // and the caller then owns its disposal.
            closeBtn.Click += (s, e) => Close();
            footer.Controls.Add(closeBtn);
            Controls.Add(footer);

            // 顶部标题栏（品牌绿）
            Panel header = new Panel
            {
                Dock = DockStyle.Top, Height = 42, BackColor = C_BRAND
            };
            // The title label fills the header, and its 11-point bold font sets it apart from the
            // 9.5-point body text.
            Label title = new Label
            {
                Text = "使用说明", ForeColor = Color.White, BackColor = C_BRAND,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0),
                Font = new Font("Microsoft YaHei", 11F, FontStyle.Bold)
            };
            header.Controls.Add(title);
            Controls.Add(header);
        }

        // 帮助文字：功能、显示格式、03 区通道表、配置字页、标定页
        private const string Content =
"北京昆仑志成 · 大棚主板 Modbus RTU 调试工具 V1.0\n" +
"══════════════════════════════════════════════════\n" +
"\n" +
"【软件功能】\n" +
"本工具用于调试大棚环境监测主板（Modbus RTU 串口从站）：\n" +
"  · 读取：01 读线圈 / 02 读离散输入 / 03 读保持寄存器 / 04 读输入寄存器\n" +
"  · 写入：05 写单个线圈 / 06 写单个寄存器 / 15 写多个线圈 / 16 写多个寄存器\n" +
"  · 周期轮询：按设定间隔自动连续读取，实时刷新\n" +
"  · 显示格式：DEC（十进制）/ HEX / SIGNED（有符号）/ FLOAT / DWORD\n" +
"  · 通信日志：TX/RX 十六进制帧、CRC 校验、设备异常码解析\n" +
"  · 调试标定页：3号区零点/满度修正寄存器（地址 34~49，8 通道）\n" +
"  · 01 继电器输出：主界面右侧「继电器1 / 继电器2」按钮，点击即向\n" +
"    01 区地址 0 / 1 写单个线圈（05），实现 2 路继电器开关输出\n" +
"  · 配置字页：03 区地址 14 通道屏蔽配置（写入自动先解锁 808）\n" +
"  · 雨量清零按钮：03 区地址 0 写入 9999\n" +
"\n" +
"【快速上手】\n" +
"  1. 用 USB 转 RS485 串口线连接大棚主板，在“串口设置”中选择端口；\n" +
"     常规参数：9600 或 115200，8 数据位，无校验，1 停止位（按设备说明书）\n" +
"  2. 点【连接设备】，状态变为“● 已连接”；\n" +
"  3. “读取设置”填从站地址（1）、功能码（04 读输入寄存器）、\n" +
"     起始地址（0）、数量（16），点【读取一次】或【开始轮询】；\n" +
"  4. 顶栏可勾选“同时读03保持寄存器”（固定读 03 区地址 0~16，默认勾选）、\n" +
"     “同时读01/02状态”，多组数据同屏对比；\n" +
"  5. 写操作：选写功能码、填地址和值，点【写入】。\n" +
"  6. 继电器输出：主界面右侧「继电器1：关」「继电器2：关」按钮，点击取反并\n" +
"     向 01 区地址 0 / 1 写单个线圈（05，ON=FF00 / OFF=0000），按钮变为\n" +
"     深绿“开 ON”表示继电器吸合；勾选“同时读01/02状态”时按钮状态随读回值刷新。\n" +
"\n" +
"【04 输入寄存器通道表（地址 0~15）】\n" +
"  0  ch0                1  ch1                2  ch2\n" +
"  3  ch3                4  ch4                5  ch5\n" +
"  6  ch6                7  ch7 / 电源电压\n" +
"  8  温度               9  湿度               10 照度高\n" +
"  11 照度低             12 大气压力           13 二氧化碳\n" +
"  14 翻斗雨量           15 心跳包\n" +
"\n" +
"【03 保持寄存器通道表（地址 0~16）】\n" +
"  0  参数锁             1  usb端口地址1        2  usb端口波特率1\n" +
"  3  usb端口校验核1     4  串口2地址           5  串口2波特率\n" +
"  6  串口2校验核        7  串口3地址           8  串口3波特率\n" +
"  9  串口3校验核        10 串口4地址           11 串口4波特率\n" +
"  12 串口4校验核        13 照度系数           14 配置字\n" +
"  15 硬件版本号         16 软件版本号\n" +
"\n" +
"【数据显示说明】\n" +
"  项目            换算 / 计算                   单位 / 备注\n" +
"  ─────────────────────────────────────────────────────\n" +
"  ch0~ch7          量程 0~20000，对应 4~20mA 或 0~5V\n" +
"  电源电压（ch7）  100/                          V\n" +
"  温度             10/                           ℃\n" +
"  湿度             10/                           RH%\n" +
"  照度             照度高 * 65535 + 照度低       LUX\n" +
"  大气压力         10/                           hPa\n" +
"  二氧化碳         10/                           ppm\n" +
"  翻斗雨量         0.1、0.2                      一次\n" +
"  心跳包           心跳计数\n" +
"\n" +
"【显示格式说明】\n" +
"  · FLOAT：相邻两个寄存器按 IEEE754 大端合并为一个 32 位浮点数\n" +
"  · DWORD：相邻两个寄存器合并为一个 32 位无符号整数\n" +
"  · SIGNED：按 16 位有符号整数显示（可显示负值）\n" +
"\n" +
"【调试标定页】\n" +
"  主界面左下角“调试标定”按钮进入：\n" +
"  · 零点/满度修正寄存器：地址 34~49（ch0~ch7 共 8 通道，每通道零点在前、满度在后）\n" +
"    ch0：34 零点 / 35 满度      ch1：36 / 37\n" +
"    ch2：38 / 39                ch3：40 / 41\n" +
"    ch4：42 / 43                ch5：44 / 45\n" +
"    ch6：46 / 47                ch7：48 / 49\n" +
"  · 零点修正 = 有符号整数（如 -536）；满度修正 = 寄存器整数（0.7539 填 7539）\n" +
"  · 改值后点“写入选中行”或“全部写入”\n" +
"  · 先点“打开标定开关”（03 区地址 0 写入 808）再改标定值\n" +
"  · “雨量清零”按钮：03 区地址 0 写入 9999，把雨量累计值清零\n" +
"\n" +
"【配置字页】\n" +
"  顶栏“配置字”按钮进入，8 位屏蔽开关（bit=1 屏蔽、bit=0 启用）：\n" +
"  bit0（1）   温湿度\n" +
"  bit1（2）   照度（照度高、照度低）\n" +
"  bit2（4）   大气压力\n" +
"  bit3（8）   CO₂\n" +
"  bit4（16）  翻斗雨量\n" +
"  bit5（32）  预留位\n" +
"  bit6（64）  预留位\n" +
"  bit7（128） 打包组：CH0~CH5 模拟量 + PT100 + 电源电压\n" +
"  常用值：0=全部开启；10=屏蔽照度+CO₂；106=同 10（含预留位）；\n" +
"          149=屏蔽温湿度+气压+雨量+模拟量打包组\n" +
"  写入时自动先向 03 区地址 0 写 808 解锁，再写地址 14 配置值。\n" +
"\n" +
"【故障提示】\n" +
"  · 打不开串口：端口被其他软件占用，或未安装 USB 转串口驱动\n" +
"  · 设备无响应：波特率 / 校验 / 从站地址不匹配\n" +
"  · CRC 校验失败：设备主动上报帧混入，重试即可（软件已自动跳帧重同步）\n" +
"  · 图标未更新：Windows 图标缓存，按 F5 刷新或重启资源管理器\n";
    }
}
