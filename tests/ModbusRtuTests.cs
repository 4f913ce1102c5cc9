/*
 * Exercises the RTU library over socat pseudo-terminals. Most tests share one DeviceFixture, with
 * the library port on end A and a ModbusSlave answering on end B. The slave keeps one zeroed
 * register bank for every station address, so the tests that expect zeros at registers 0 and
 * 500–501 rely on no other test writing there.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using Xunit;

namespace CK_ModbusRtu.Tests
{
    public class ModbusRtuTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture device;
        private readonly CCK_ModbusRtu rtu;

        /// <summary>
        /// xUnit passes in the one fixture built for this class, so rtu is already open.
        /// </summary>
        public ModbusRtuTests(DeviceFixture device)
        {
            this.device = device;
            rtu = device.Rtu;
        }

        [Fact]
        public void PortByConfigurationOpensAndCloses()
        {
            // Nothing serves end B, so only opening and closing are checked.
            using (PtyPair pair = new PtyPair())
            {
                CCK_ModbusRtu port = new CCK_ModbusRtu();
                port.setckrfidconfig(new CCK_ModbusRtuConst.CCK_ModbusRtuConfig { RS485Com = pair.A });
                CCK_ModbusRtuConst.CCK_ModbusRtuConfig config = port.getckrfidconfig();
                port.CheckAndSetSerialPort(config.RS485Com, config.RS485ComBaudRate, Parity.None);
                Assert.True(port.SerialPortOpenStatus);
                // The test asserts that repeating the call with the same settings leaves the port
                // closed.
                port.CheckAndSetSerialPort(config.RS485Com, config.RS485ComBaudRate, Parity.None);
                Assert.False(port.SerialPortOpenStatus);
                Assert.True(port.Open(pair.A, 9600, Parity.Even));
                port.CloseSerialPort();
                Assert.False(port.SerialPortOpenStatus);
                Assert.True(port.Open(pair.A, 9600, Parity.None));
                Assert.True(port.Close());
            }
        }

        [Fact]
        public void LabelWrittenIsReadBack()
        {
            string written, read, readAt;
            Assert.True(rtu.WriteRFIDLabelData(out written));
            Assert.Equal(16, written.Length);
            Assert.True(rtu.ReadFRIDLabelData(out read));
            Assert.Equal(written, read);
            Assert.True(rtu.ReadFRIDLabelDataTest(out readAt, 10));
            Assert.Equal(written, readAt);
        }

        [Fact]
        public void LabelStatusIsOkOnlyWhenRegisterFiveIsZero()
        {
            // The slave ignores the station address. 0x01, 0x00 makes register 5 nonzero, and
            // 0x00, 0x00 clears it.
            Assert.True(rtu.ModbusRtu_WriteData(2, 5, 1, new byte[] { 0x01, 0x00 }));
            Assert.False(rtu.ReadFRIDLabelDataOK());
            Assert.True(rtu.ModbusRtu_WriteData(2, 5, 1, new byte[] { 0x00, 0x00 }));
            Assert.True(rtu.ReadFRIDLabelDataOK());
        }

        [Fact]
        public void RfidRegistersByAddressAreReadBack()
        {
            string written, read;
            Assert.True(rtu.RFID_WriteData(300, 3, out written));
            // Four characters per register: 3 × 4 = 12.
            Assert.Equal(12, written.Length);
            Assert.True(rtu.RFID_ReadData(300, 3, out read));
            Assert.Equal(written, read);
        }

        [Fact]
        public void AnyStationsRegistersAreReadBack()
        {
            byte[] data = { 0x12, 0x34, 0xAB, 0xCD };
            // Station 7 reaches the same single bank. The four bytes fill registers 400 and 401
            // and must come back unchanged.
            Assert.True(rtu.ModbusRtu_WriteData(7, 400, 2, data));
            byte[] value = null;
            Assert.True(rtu.ModbusRtu_ReadData(7, 400, 2, ref value));
            Assert.Equal(data, value);
        }

        [Fact]
        public void RawFrameGetsItsReply()
        {
            // Read one register at 0, which nothing writes: the reply carries 0 and a standard CRC.
            byte[] reply = new byte[7];
            // The request ends in its CRC, low byte first (0x84, 0x0A). The reply for one register
            // is 5 + 2 × 1 = 7 bytes, which sets the buffer size.
            Assert.True(rtu.CustomizeData_Send(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, reply));
            Assert.Equal(new byte[] { 0x01, 0x03, 0x02, 0x00, 0x00, 0xB8, 0x44 }, reply);
        }

        [Fact]
        public void TextLineEndsAtLineFeed()
        {
            using (PtyPair pair = new PtyPair())
            using (SerialPort a = new SerialPort(pair.A))
            using (SerialPort b = new SerialPort(pair.B))
            {
                a.Open();
                b.Open();
                byte[] line = Encoding.ASCII.GetBytes("label 1\nnext");
                // The read must stop at the first line feed: 8 bytes, the feed included, leaving
                // "next" unread.
                CCK_ModbusRtu.sWriteMsg(a, line, line.Length);
                byte[] buff = new byte[32];
                Assert.Equal(8, CCK_ModbusRtu.sReadMsg(b, buff));
                Assert.Equal("label 1\n", Encoding.ASCII.GetString(buff, 0, 8));
            }
        }

        [Fact]
        public void CrcMatchesTheModbusCheckValueOverTheFirstLenBytes()
        {
            // Bytes past len 6 must not count. The six bytes' CRC, 0x0A84, comes back swapped as
            // 0x840A.
            Assert.Equal(0x840A, JALBENIACrc.crc16(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0xFF, 0xFF }, 6));
        }

        [Fact]
        public void ClosedPortReturnsFalseAndSendsNothing()
        {
            CCK_ModbusRtu closed = new CCK_ModbusRtu();
            // A second instance on the fixture's end A, closed before its calls.
            Assert.True(closed.Open(device.Pair.A, 19200, Parity.None));
            Assert.True(closed.Close());
            string hexst;
            Assert.False(closed.ModbusRtu_WriteData(2, 500, 1, new byte[] { 0x00, 0x09 }));
            Assert.False(closed.RFID_WriteData(501, 1, out hexst));
            Assert.False(closed.CustomizeData_Send(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, new byte[7]));
            byte[] value = null;
            // Four zero bytes at 500–501 show that neither write above reached the slave.
            Assert.True(rtu.ModbusRtu_ReadData(2, 500, 2, ref value));
            Assert.Equal(new byte[4], value);
        }

        [Fact]
        public void ReadReturnsFalseAfterItsTimeoutWhenTheDeviceDoesNotAnswer()
        {
            // A wrong CRC: the device ignores the frame. 50 ms a byte sent gives 400 ms.
            Stopwatch watch = Stopwatch.StartNew();
            // The raw-frame test's request with its CRC bytes swapped, which fails the slave's
            // low-byte-first check.
            Assert.False(rtu.CustomizeData_Send(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x0A, 0x84 }, new byte[7]));
            Assert.InRange(watch.ElapsedMilliseconds, 400, 2000);
        }

        [Fact]
        public void OpenOnAMissingPortReturnsFalse()
        {
            // PtyPair paths begin "/tmp/ttyCK-test-", so no pair creates this one.
            Assert.False(new CCK_ModbusRtu().Open("/tmp/ttyCK-missing", 19200, Parity.None));
        }
    }
}
