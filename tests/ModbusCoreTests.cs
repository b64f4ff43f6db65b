/*
 * Frame rules the jobs rest on: the CRC, each request builder and every branch of ParseResponse.
 */
using System.Collections.Generic;
using Xunit;

namespace WelvoNex.Tests
{
    public class ModbusCoreTests
    {
        /// <summary>
        /// Turns space-separated hex pairs into bytes, so "01 83" gives { 0x01, 0x83 }.
        /// </summary>
        private static byte[] B(string hex)
        {
            string[] parts = hex.Split(' ');
            byte[] b = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++) b[i] = System.Convert.ToByte(parts[i], 16);
            return b;
        }

        [Fact]
        public void BuildersGiveRtuFramesWithCrcLowByteFirst()
        {
            Assert.Equal("01 03 00 00 00 0A C5 CD", ModbusCore.Hex(ModbusCore.BuildRead(1, 3, 0, 10)));
            // 25 is 0x0019 and 1234 is 0x04D2; the CRC follows with its low byte first.
            Assert.Equal("01 06 00 19 04 D2 DA 90", ModbusCore.Hex(ModbusCore.BuildWriteReg(1, 25, 1234)));
            Assert.Equal("01 05 00 03 FF 00 7C 3A", ModbusCore.Hex(ModbusCore.BuildWriteCoil(1, 3, true)));
            Assert.Equal("01 05 00 03 00 00 3D CA", ModbusCore.Hex(ModbusCore.BuildWriteCoil(1, 3, false)));
            Assert.Equal("01 10 00 1A 00 03 06 00 07 00 08 FF FF F2 87",
                ModbusCore.Hex(ModbusCore.BuildWriteMultiRegs(1, 26, new[] { 7, 8, 65535 })));
            // Ten coils pack into two bytes: bits 0, 2 and 3 give 0x0D, and coil 9 is bit 1 of the
            // second byte, 0x02.
            Assert.Equal("01 0F 00 04 00 0A 02 0D 02 61 ED",
                ModbusCore.Hex(ModbusCore.BuildWriteMultiCoils(1, 4, new[] { 1, 0, 1, 1, 0, 0, 0, 0, 0, 1 })));
        }

        [Fact]
        public void ParseResponseReturnsRegistersUnsignedAndBitsInAddressOrder()
        {
            List<int> values; string err;
            Assert.True(ModbusCore.ParseResponse(B("01 03 04 41 C8 FF FF 6E 41"), 3, out values, out err));
            // 0xFFFF comes back as 65535, not -1.
            Assert.Equal(new[] { 0x41C8, 65535 }, values);
            Assert.True(ModbusCore.ParseResponse(B("01 01 02 0D 02 3C AD"), 1, out values, out err));
            // Two data bytes give all 16 bits, including the zero padding after the tenth.
            Assert.Equal(new[] { 1, 0, 1, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, values);
            // A write echo passes with no values.
            Assert.True(ModbusCore.ParseResponse(B("01 06 00 19 04 D2 DA 90"), 6, out values, out err));
        }

        [Fact]
        public void ParseResponseRefusesBadReplies()
        {
            List<int> values; string err;
            // 0x83 is 0x03 with the exception bit set.
            Assert.False(ModbusCore.ParseResponse(B("01 83 02 C0 F1"), 3, out values, out err));
            Assert.Equal("设备异常码 02：非法数据地址", err);
            // Only the last CRC byte differs from the valid reply above.
            Assert.False(ModbusCore.ParseResponse(B("01 03 04 41 C8 FF FF 6E 42"), 3, out values, out err));
            Assert.Contains("CRC", err);
            // The CRC must pass for this frame to reach the function-code check, which comes after
            // it.
            Assert.False(ModbusCore.ParseResponse(B("01 04 02 00 01 78 F0"), 3, out values, out err));
            Assert.Contains("功能码不匹配", err);
            // Four bytes are under the five-byte minimum, which is checked before the CRC.
            Assert.False(ModbusCore.ParseResponse(B("01 83 02 C0"), 3, out values, out err));
            Assert.Contains("过短", err);
            // Byte count 4 needs 4 + 5 = 9 bytes, but the frame has 7.
            Assert.False(ModbusCore.ParseResponse(B("01 03 04 01 02 D8 14"), 3, out values, out err));
            Assert.Contains("字节计数", err);
        }
    }
}
