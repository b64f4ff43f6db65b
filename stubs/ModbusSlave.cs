/*
 * Stand-in for the greenhouse mainboard (a device): a Modbus RTU slave that keeps coils, discrete
 * inputs, holding registers 0-49 and input registers 0-15 in memory and answers function codes
 * 01/02/03/04/05/06/15/16 on a serial port. Frames for another slave or with a bad CRC get no
 * reply; an unknown code, an address outside the map and a bad quantity get exceptions 01/02/03.
 * Writing 9999 to holding register 0 clears the rain counter (input register 14), and the
 * heartbeat (input register 15) counts the seconds since start.
 * Usage: mono ModbusSlave.exe [port] [slave]   (9600 8N1)
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace DeviceStub
{
    /// <summary>
    /// 模拟大棚主板：内存中的 Modbus RTU 从站
    /// </summary>
    public class ModbusSlave
    {
        public readonly bool[] Coils = new bool[16];
        public readonly bool[] Inputs = { true, false, true, false, false, false, false, true };
        public readonly int[] Holding = new int[50];
        // 04 区：ch0~ch7、温度、湿度、照度高/低、气压、CO2、雨量、心跳
        public readonly int[] InputRegs = { 4000, 8000, 12000, 16000, 20000, 0, 0, 1210,
                                            235, 652, 0, 12500, 10132, 4200, 37, 0 };
        public readonly int Address;
        private readonly DateTime started = DateTime.Now;
        private volatile bool stopped;

        public ModbusSlave(int address)
        {
            Address = address;
            // 03 区：参数锁、三组串口参数、照度系数、配置字、版本号
            int[] aux = { 0, 1, 9600, 0, 2, 9600, 0, 3, 9600, 0, 4, 9600, 0, 100, 0, 10, 12 };
            aux.CopyTo(Holding, 0);
            // 标定区 34~49：零点 0，满度 10000
            for (int a = 35; a < 50; a += 2) Holding[a] = 10000;
        }

        /// <summary>
        /// Reads frames split by a 20 ms gap and answers each, until Stop or the port closes.
        /// </summary>
        public void Serve(SerialPort port)
        {
            // The stub treats 20 ms without a byte as the end of a frame; Modbus RTU ends a frame
            // after a silence of 3.5 character times, which is about 4 ms at 9600 baud.
            port.ReadTimeout = 20;
            List<byte> buf = new List<byte>();
            while (!stopped && port.IsOpen)
            {
                try { buf.Add((byte)port.ReadByte()); continue; }
                catch (TimeoutException) { }
                catch (Exception) { return; }
                if (buf.Count == 0) continue;
                byte[] reply = Answer(buf.ToArray());
                buf.Clear();
                if (reply != null) port.Write(reply, 0, reply.Length);
            }
        }

        public void Stop() { stopped = true; }

        /// <summary>
        /// Answers one request frame; null means the slave stays silent.
        /// </summary>
        public byte[] Answer(byte[] req)
        {
            int len = req.Length;
            // Like any other slave address that is not its own, address 0 gets no reply and
            // changes nothing here, whereas a Modbus RTU slave that follows the standard carries
            // out a broadcast write sent to address 0 without replying.
            if (len < 4 || req[0] != Address || Crc(req, len - 2) != (req[len - 2] | req[len - 1] << 8)) return null;
            int fc = req[1];
            if (fc != 1 && fc != 2 && fc != 3 && fc != 4 && fc != 5 && fc != 6 && fc != 15 && fc != 16) return Error(fc, 1);
            if (len < 8) return Error(fc, 3);
            int addr = req[2] << 8 | req[3], qty = req[4] << 8 | req[5];
            InputRegs[15] = (int)(DateTime.Now - started).TotalSeconds & 0xFFFF;
            if (fc <= 4)
            {
                bool bits = fc <= 2;
                if (qty < 1 || qty > (bits ? 2000 : 125)) return Error(fc, 3);
                int size = fc == 1 ? Coils.Length : fc == 2 ? Inputs.Length : fc == 3 ? Holding.Length : InputRegs.Length;
                if (addr + qty > size) return Error(fc, 2);
                List<byte> data = new List<byte>();
                if (bits)
                {
                    bool[] src = fc == 1 ? Coils : Inputs;
                    for (int i = 0; i < qty; i++)
                    {
                        if (i % 8 == 0) data.Add(0);
                        if (src[addr + i]) data[i / 8] |= (byte)(1 << (i % 8));
                    }
                }
                else
                {
                    int[] src = fc == 3 ? Holding : InputRegs;
                    for (int i = 0; i < qty; i++) { data.Add((byte)(src[addr + i] >> 8)); data.Add((byte)src[addr + i]); }
                }
                data.Insert(0, (byte)data.Count);
                data.Insert(0, (byte)fc);
                data.Insert(0, (byte)Address);
                return WithCrc(data);
            }
            if (fc == 5)
            {
                if (qty != 0xFF00 && qty != 0) return Error(fc, 3);
                if (addr >= Coils.Length) return Error(fc, 2);
                Coils[addr] = qty == 0xFF00;
            }
            else if (fc == 6)
            {
                if (addr >= Holding.Length) return Error(fc, 2);
                SetHolding(addr, qty);
            }
            else
            {
                int count = req[6];
                bool coils = fc == 15;
                if (qty < 1 || qty > (coils ? 1968 : 123) || count != (coils ? (qty + 7) / 8 : qty * 2) || len != 9 + count)
                    return Error(fc, 3);
                if (addr + qty > (coils ? Coils.Length : Holding.Length)) return Error(fc, 2);
                for (int i = 0; i < qty; i++)
                {
                    if (coils) Coils[addr + i] = (req[7 + i / 8] >> (i % 8) & 1) != 0;
                    else SetHolding(addr + i, req[7 + i * 2] << 8 | req[8 + i * 2]);
                }
            }
            // 写操作回显：地址 + 值/数量
            return WithCrc(new List<byte> { (byte)Address, (byte)fc, req[2], req[3], req[4], req[5] });
        }

        private void SetHolding(int addr, int value)
        {
            Holding[addr] = value;
            // 03 区地址 0 写 9999：雨量累计清零
            if (addr == 0 && value == 9999) InputRegs[14] = 0;
        }

        private byte[] Error(int fc, int code)
        { return WithCrc(new List<byte> { (byte)Address, (byte)(fc | 0x80), (byte)code }); }

        private static byte[] WithCrc(List<byte> frame)
        {
            int crc = Crc(frame.ToArray(), frame.Count);
            frame.Add((byte)crc);
            frame.Add((byte)(crc >> 8));
            return frame.ToArray();
        }

        // CRC-16/MODBUS，查表法
        private static readonly int[] CrcTable = MakeTable();
        private static int[] MakeTable()
        {
            int[] t = new int[256];
            for (int n = 0; n < 256; n++)
            {
                int c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) == 1 ? (c >> 1) ^ 0xA001 : c >> 1;
                t[n] = c;
            }
            return t;
        }
        private static int Crc(byte[] data, int len)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < len; i++) crc = (crc >> 8) ^ CrcTable[(crc ^ data[i]) & 0xFF];
            return crc;
        }

        public static void Main(string[] args)
        {
            string portName = args.Length > 0 ? args[0] : "/tmp/welvonex-device";
            int slave = args.Length > 1 ? int.Parse(args[1]) : 1;
            using (SerialPort port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One))
            {
                port.Open();
                Console.WriteLine("模拟主板：从站 " + slave + "，端口 " + portName);
                new ModbusSlave(slave).Serve(port);
            }
        }
    }
}
