/*
 * Builds and checks Modbus RTU frames for MainForm: read requests (01/02/03/04), single and
 * multiple writes (05/06/15/16), each closed by the CRC-16 (polynomial 0xA001, start 0xFFFF,
 * low byte first). ParseResponse checks a reply's length, CRC, exception bit and function code,
 * and returns register values unsigned and bits one int each, in address order.
 */
using System.Collections.Generic;
using System.Text;

namespace WelvoNex
{
    /// <summary>
    /// Modbus RTU 帧的组包、解析与显示辅助
    /// </summary>
    internal static class ModbusCore
    {
        // 读请求：从站 + 功能码 + 起始地址 + 数量
        public static byte[] BuildRead(int slave, int fc, int start, int qty)
        { return Frame(slave, fc, start, qty, null); }

        // 06 写单个寄存器
        public static byte[] BuildWriteReg(int slave, int addr, int value)
        { return Frame(slave, 0x06, addr, value, null); }

        // 05 写单个线圈：ON=FF00，OFF=0000
        public static byte[] BuildWriteCoil(int slave, int addr, bool on)
        { return Frame(slave, 0x05, addr, on ? 0xFF00 : 0x0000, null); }

        // 16 写多个寄存器：每个值 2 字节，高字节在前
        public static byte[] BuildWriteMultiRegs(int slave, int addr, int[] values)
        {
            byte[] data = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                data[i * 2] = (byte)(values[i] >> 8);
                data[i * 2 + 1] = (byte)values[i];
            }
            return Frame(slave, 0x10, addr, values.Length, data);
        }

        // 15 写多个线圈：按位打包，低位对应低地址
        public static byte[] BuildWriteMultiCoils(int slave, int addr, int[] values)
        {
            byte[] data = new byte[(values.Length + 7) / 8];
            for (int i = 0; i < values.Length; i++)
                if (values[i] != 0) data[i / 8] |= (byte)(1 << (i % 8));
            return Frame(slave, 0x0F, addr, values.Length, data);
        }

        /// <summary>
        /// Lays out slave, code and two 16-bit words, then the byte count and data when data is
        /// given, and appends the CRC.
        /// </summary>
        private static byte[] Frame(int slave, int fc, int word1, int word2, byte[] data)
        {
            int len = 6 + (data == null ? 0 : 1 + data.Length);
            byte[] f = new byte[len + 2];
            f[0] = (byte)slave; f[1] = (byte)fc;
            f[2] = (byte)(word1 >> 8); f[3] = (byte)word1;
            f[4] = (byte)(word2 >> 8); f[5] = (byte)word2;
            if (data != null)
            {
                f[6] = (byte)data.Length;
                data.CopyTo(f, 7);
            }
            ushort crc = Crc16(f, len);
            f[len] = (byte)crc; f[len + 1] = (byte)(crc >> 8);
            return f;
        }

        // CRC-16/MODBUS：多项式 0xA001，初值 0xFFFF
        private static ushort Crc16(byte[] buf, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= buf[i];
                for (int b = 0; b < 8; b++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        // 十六进制显示："01 03 00 00"
        public static string Hex(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }

        // 功能码名称，与下拉框的文字一致
        public static string FcLabel(int fc)
        {
            switch (fc)
            {
                case 0x01: return "01 读线圈";
                case 0x02: return "02 读离散输入";
                case 0x03: return "03 读保持寄存器";
                case 0x04: return "04 读输入寄存器";
                case 0x05: return "05 写单个线圈";
                case 0x06: return "06 写单个寄存器";
                case 0x0F: return "15 写多个线圈";
                case 0x10: return "16 写多个寄存器";
                default: return "功能码 " + fc;
            }
        }

        // 异常码说明
        private static string ExceptionText(int code)
        {
            switch (code)
            {
                case 0x01: return "非法功能";
                case 0x02: return "非法数据地址";
                case 0x03: return "非法数据值";
                case 0x04: return "从站设备故障";
                case 0x05: return "确认（处理中）";
                case 0x06: return "从站设备忙";
                case 0x08: return "存储奇偶性差错";
                case 0x0A: return "网关路径不可用";
                case 0x0B: return "网关目标设备无响应";
                default: return "未知异常";
            }
        }

        /// <summary>
        /// Checks a whole reply to a request with function code fc. Reads give registers
        /// (0..65535) or bits (0/1, every bit of the data bytes); a write echo gives no values.
        /// Returns false with a Chinese reason in err when the reply is unusable.
        /// </summary>
        public static bool ParseResponse(byte[] resp, int fc, out List<int> values, out string err)
        {
            values = new List<int>();
            err = null;
            if (resp == null || resp.Length < 5) { err = "响应帧过短"; return false; }
            ushort crc = Crc16(resp, resp.Length - 2);
            if (resp[resp.Length - 2] != (byte)crc || resp[resp.Length - 1] != (byte)(crc >> 8))
            { err = "CRC 校验失败"; return false; }
            if ((resp[1] & 0x80) != 0)
            {
                err = "设备异常码 " + resp[2].ToString("X2") + "：" + ExceptionText(resp[2]);
                return false;
            }
            if (resp[1] != fc) { err = "功能码不匹配（请求 " + fc.ToString("X2") + "，响应 " + resp[1].ToString("X2") + "）"; return false; }

            if (fc >= 0x01 && fc <= 0x04)
            {
                int count = resp[2];
                if (resp.Length != count + 5) { err = "字节计数与帧长不符"; return false; }
                if (fc <= 0x02)
                {
                    for (int i = 0; i < count * 8; i++)
                        values.Add((resp[3 + i / 8] >> (i % 8)) & 1);
                }
                else
                {
                    if (count % 2 != 0) { err = "寄存器字节数不是偶数"; return false; }
                    for (int i = 0; i < count; i += 2)
                        values.Add((resp[3 + i] << 8) | resp[4 + i]);
                }
                return true;
            }
            if (resp.Length != 8) { err = "写响应帧长度错误"; return false; }
            return true;
        }
    }
}
