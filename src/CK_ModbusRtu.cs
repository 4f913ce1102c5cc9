/*
 * Drives a Modbus RTU style exchange over one SerialPort. Request methods build a frame with
 * function 0x03 (read registers) or 0x10 (write registers) and append the two bytes from
 * JALBENIACrc.crc16, high byte first. Write sends the frame and Read then collects a reply of
 * fixed, known length. The RFID methods address slave 2 at fixed or narrow register ranges and
 * fill tag areas with hex digits taken from Guid strings. The ModbusRtu_ and CustomizeData_Send
 * methods take device, address and frame from the caller. The port must first be opened through
 * CheckAndSetSerialPort or Open, because every request method sends nothing and returns false
 * while Com.IsOpen is false.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace CK_ModbusRtu
{   
    /// <summary>
    /// Holds only the nested configuration type and has no members of its own.
    /// </summary>
    public class CCK_ModbusRtuConst
    {
        /// <summary>
        /// Holds default port settings. Nothing shown reads them when opening, since Open takes its
        /// name, speed and parity from its parameters.
        /// </summary>
        public class CCK_ModbusRtuConfig
        {
            /// <summary>
            /// 串口号
            /// </summary>
            public string RS485Com = "COM8";
            /// <summary>
            /// 波特率
            /// </summary>
            public int RS485ComBaudRate = 19200;
        }
    }
    public class CCK_ModbusRtu
    {
        /// <summary>
        /// Stays null until setckrfidconfig is called, and the accessor pair below only stores and
        /// returns it.
        /// </summary>
        public CCK_ModbusRtuConst.CCK_ModbusRtuConfig Config = null;
        //串口类
        private SerialPort Com = new SerialPort();
        //锁对象
        private readonly object cklocker = new object();
        /// <summary>
        /// Only CheckAndSetSerialPort and CloseSerialPort update this flag, so calling Open or
        /// Close directly leaves it out of step with the port.
        /// </summary>
        public bool SerialPortOpenStatus;

        //配置读写
        public CCK_ModbusRtuConst.CCK_ModbusRtuConfig getckrfidconfig()
        {
            return Config;
        }
        public void setckrfidconfig(CCK_ModbusRtuConst.CCK_ModbusRtuConfig config)
        {
            Config = config;
        }

        /// <summary>
        /// 射频标签读取
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool ReadFRIDLabelData( out string value)
        {
            bool ret = false;
            value = "";
            try
            {
                // The request asks slave 2 to read 4 registers starting at register 10 (0x000A),
                // and the two check bytes are computed over the first six bytes.
                byte[] Msg = new byte[8];
                Msg[0] = 0x02;
                Msg[1] = 0x03;
                Msg[2] = 0x00;
                Msg[3] = 10;
                Msg[4] = 0x00;
                Msg[5] = 0x04;
                ushort crc16 = JALBENIACrc.crc16(Msg, 6);
                Msg[6] = (byte)(crc16 >> 8);
                Msg[7] = (byte)(crc16 & 0xff);
                // When the port is closed, ret stays false, nothing is sent and the method returns
                // false with an empty value.
                if (Com.IsOpen) ret = Write(Msg, Msg.Length);
                if (ret)
                {
                    int Timeout = 500;
                    byte recLen = 8;//01 03 08 00..00 xx..xx crc1 crc2
                    // A 4-register reply is address, function, byte count, 8 data bytes and 2
                    // check bytes, which is 8 + 5 = 13 bytes, and Read must receive all 13 within
                    // 500 ms.
                    byte[] _Rec = new byte[recLen + 5];
                    ret = Read(Timeout, _Rec, _Rec.Length);
                    if (ret)
                    {
                        // Byte 2 of the reply is the byte count. Only when it equals 8 are data
                        // bytes 3..10 turned into a 16-character uppercase hex string, e.g. 00 0A
                        // 1F ... becomes "000A1F...".
                        if (recLen == _Rec[2])
                        {
                            for (int i = 0; i < recLen; i++)
                            {
                                value += _Rec[i + 3].ToString("X2");
                            }
                        }
                    }

                }

            }

            catch
            {
                // Exceptions are rethrown unchanged, so the generic exceptions raised by Write and
                // Read reach the caller.
                throw;
            }
            return ret;
        }
        /// <summary>
        /// 射频标签读取
        /// </summary>
        /// <param name="value"></param>
        /// <param name="addr"></param>
        /// <returns></returns>
        public bool ReadFRIDLabelDataTest(out string value, byte addr)
        {
            bool ret = false;
            value = "";
            try
            {
                byte[] Msg = new byte[8];
                Msg[0] = 0x02;
                Msg[1] = 0x03;
                Msg[2] = 0x00;
                // This is the same exchange as ReadFRIDLabelData, except the start register's low
                // byte comes from addr and its high byte is fixed at 0, so only registers 0..255
                // can be reached.
                Msg[3] = addr;
                Msg[4] = 0x00;
                Msg[5] = 0x04;
                ushort crc16 = JALBENIACrc.crc16(Msg, 6);
                Msg[6] = (byte)(crc16 >> 8);
                Msg[7] = (byte)(crc16 & 0xff);
                if (Com.IsOpen) ret = Write(Msg, Msg.Length);
                if (ret)
                {
                    int Timeout = 500;
                    byte recLen = 8;//01 03 08 00..00 xx..xx crc1 crc2
                    byte[] _Rec = new byte[recLen + 5];
                    ret = Read(Timeout, _Rec, _Rec.Length);
                    if (ret)
                    {
                        if (recLen == _Rec[2])
                        {
                            for (int i = 0; i < recLen; i++)
                            {
                                value += _Rec[i + 3].ToString("X2");
                            }
                        }
                    }

                }

            }

            catch
            {
                throw;
            }
            return ret;
        }

        //*************************射频卡程序
        public bool RFID_ReadData(UInt16 addr, UInt16 regNum, out string value)
        {
            bool ret = false;
            value = "";
            try
            {
                byte[] Msg = new byte[8];
                Msg[0] = 0x02;
                Msg[1] = 0x03;
                // Start register and register count are each sent high byte first.
                Msg[2] = (byte)((addr >> 8) & 0xff);
                Msg[3] = (byte)(addr & 0xff);
                Msg[4] = (byte)((regNum >> 8) & 0xff);
                Msg[5] = (byte)(regNum & 0xff);
                ushort crc16 = JALBENIACrc.crc16(Msg, 6);
                Msg[6] = (byte)(crc16 >> 8);
                Msg[7] = (byte)(crc16 & 0xff);
                if (Com.IsOpen) ret = Write(Msg, Msg.Length);
                if (ret)
                {
                    // The wait grows with the register count: regNum 4 gives 200 ms to receive 4*2
                    // + 5 = 13 bytes, and regNum 0 gives no time at all.
                    int Timeout = 50 * regNum;//每读取一个寄存器应在50ms内完成
                    int recLen = regNum * 2;//01 03 08 00..00 xx..xx crc1 crc2
                    byte[] _Rec = new byte[recLen + 5];
                    ret = Read(Timeout, _Rec, _Rec.Length);
                    if (ret)
                    {
                        // value is filled only when the reply's byte count equals regNum*2; every
                        // data byte becomes two hex digits.
                        if (recLen == _Rec[2])
                        {
                            for (int i = 0; i < recLen; i++)
                            {
                                value += _Rec[i + 3].ToString("X2");
                            }
                        }
                    }
                    else
                    {
                        // A short or late reply returns false before ret is reused.
                        return false;
                    }
                }
            }
            catch
            {
                throw;
            }
            return ret;
        }

        public bool RFID_WriteData(UInt16 addr, UInt16 regNum, out string hexst)
        {
            bool ret = false;
            hexst = "";
            String nHexst = "";

            try
            {
                // The frame is 7 header bytes, 2 bytes per register and 2 check bytes, so regNum 4
                // gives 17 bytes.
                byte[] Msg = new byte[regNum * 2 + 9];

                //查询数据写入数量：regNum
                Msg[0] = 0x02;
                Msg[1] = 0x10;
                Msg[2] = (byte)((addr >> 8) & 0xff);
                Msg[3] = (byte)(addr & 0xff);
                Msg[4] = (byte)((regNum >> 8) & 0xff);
                Msg[5] = (byte)(regNum & 0xff);
                Msg[6] = (byte)(regNum * 2);

                // nHexstr returns exactly regNum*2 hex characters. Each character becomes one data
                // byte valued 0..15, e.g. 'a' becomes 0x0A, which hexst records as "0A".
                nHexst = nHexstr((ushort)(regNum * 2));
                for (int i = 0; i < nHexst.Length; i++)
                {
                    Msg[7 + i] = Convert.ToByte(nHexst.Substring(i, 1), 16);
                    hexst += Msg[7 + i].ToString("X2");
                }

                // The check covers the header and data, 7 + regNum*2 bytes, and is stored in the
                // last two positions of the frame.
                ushort crc16 = JALBENIACrc.crc16(Msg, 7 + regNum * 2);
                Msg[7 + regNum * 2] = (byte)(crc16 >> 8);
                Msg[8 + regNum * 2] = (byte)(crc16 & 0xff);
                if (Com.IsOpen) ret = Write(Msg, Msg.Length);
                if (ret)
                {
                    int Timeout = 50 * regNum; //每读取一个寄存器应在50ms内完成
                    byte recLen = 8;//01 03 08 00..00 xx..xx crc1 crc2
                    // A multi-register write reply is 8 bytes long. Only its full arrival within
                    // the timeout is tested; its contents are not examined.
                    byte[] _Rec = new byte[recLen];
                    ret = Read(Timeout, _Rec, _Rec.Length);
                }
            }

            catch
            {
                throw;
            }
            return ret;
        }
        //*************************结束

        //射频命令, 查询标签状态  02 03 00 05 00 01
        public bool ReadFRIDLabelDataOK()
        {
            bool ret = false;
            UInt16 OKdata = 0;
            try
            {
                // The request reads one register, register 5, from slave 2.
                byte[] Msg = new byte[8];
                Msg[0] = 0x02;
                Msg[1] = 0x03;
                Msg[2] = 0x00;
                Msg[3] = 5;
                Msg[4] = 0x00;
                Msg[5] = 0x01;
                ushort crc16 = JALBENIACrc.crc16(Msg, 6);
                Msg[6] = (byte)(crc16 >> 8);
                Msg[7] = (byte)(crc16 & 0xff);
                if (Com.IsOpen) ret = Write(Msg, Msg.Length);
                if (ret)
                {
                    int Timeout = 500;
                    byte recLen = 2;//01 03 08 00 00 xx..xx crc1 crc2
                    // A one-register reply is address, function, byte count 2, two data bytes and
                    // two check bytes, 7 bytes in total.
                    byte[] _Rec = new byte[recLen + 5];
                    ret = Read(Timeout, _Rec, _Rec.Length);
                    if (ret)
                    {
                        if (recLen == _Rec[2])
                        {
                            // The register value is assembled high byte first from bytes 3 and 4.
                            // A value of 0 makes the method return true, and any other value
                            // returns false.
                            OKdata = (UInt16)(_Rec[3] << 8 | _Rec[4]);
                        }
                        if (OKdata == 0)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                throw;
            }
            return ret;
        }
        /// <summary>
        /// 射频标签写入
        /// </summary>
        /// <param name="hexst">输出实际写入标签区数据</param>
        /// <returns></returns>
        public bool WriteRFIDLabelData( out string hexst)
        {
            bool ret = false;
            hexst = "";
            string randomHex = "";
            try
            {
                // The 17-byte frame writes 4 registers starting at register 10: 7 header bytes, 8
                // data bytes and 2 check bytes.
                byte[] Msg = new byte[17];
                Msg[0] = 0x02;
                Msg[1] = 0x10;
                Msg[2] = 0x00;
                Msg[3] = 10;
                Msg[4] = 0x00;
                Msg[5] = 0x04;
                Msg[6] = 8;

                // Hexstr yields 8 hex characters, each stored as a value 0..15 in one of
                // Msg[7..14]. hexst gets the two-digit form of each, 16 characters in total.
                randomHex = Hexstr();
               
                for (int i = 0; i < randomHex.Length; i++)
                {
                    Msg[7 + i] = Convert.ToByte(randomHex.Substring(i, 1), 16);
                    hexst += Msg[7+i].ToString("X2");
                }

                // The check covers the first 15 bytes and fills positions 15 and 16.
                ushort crc16 = JALBENIACrc.crc16(Msg, 15);
                Msg[15] = (byte)(crc16 >> 8);
                Msg[16] = (byte)(crc16 & 0xff);
                if (Com.IsOpen) ret = Write(Msg, Msg.Length);
                if (ret)
                {
                    int Timeout = 500;
                    byte recLen = 8;//01 03 08 00..00 xx..xx crc1 crc2
                    byte[] _Rec = new byte[recLen];
                    ret = Read(Timeout, _Rec, _Rec.Length);
                }

            }
            catch
            {
                throw;
            }
            return ret;
        }
        /// <summary>
        /// 射频标签随机数获取
        /// </summary>
        /// <returns></returns>
        public string Hexstr()
        {
            string Hexstr = "";
            try
            {
                // Takes the first 8 characters of a new Guid with its dashes removed, so the
                // result holds only lowercase 0-9 and a-f.
                Hexstr = System.Guid.NewGuid().ToString().Replace("-", "").Substring(0, 8);
            }
            catch
            {
                throw;
            }

            return Hexstr;
        }
        /// <summary>
        /// 射频标签随机数获取
        /// </summary>
        /// <returns></returns>
        public string nHexstr(UInt16 n)
        {
            string nHexstr = "";
            int i = 0;
            // n is split into whole 8-character chunks plus a remainder. For example, n = 10 gives
            // one chunk of 8 and 2 more characters, while n = 0 returns an empty string.
            int n1 = n / 8;
            int n2 = n % 8;
            try
            {
                for (i = 0; i < n1; i++)
                {
                    nHexstr += System.Guid.NewGuid().ToString().Replace("-", "").Substring(0, 8);

                }

                if (n2 != 0)
                {
                    // The remainder is below 8, so Substring stays within the 32 characters of a
                    // dashless Guid.
                    nHexstr += System.Guid.NewGuid().ToString().Replace("-", "").Substring(0, n2);
                }
            }
            catch
            {
                throw;
            }
            return nHexstr;
        }
        /// <summary>
        /// 串口函数
        /// </summary>
        /// <param name="_com"></param>
        public void CheckAndSetSerialPort(string _com, int _baudRate, Parity _parity)
        {
            // The method toggles the port: it opens a closed port and closes an open one, so two
            // calls in a row leave it closed. Failures show a message box rather than throw.
            if (!Com.IsOpen)
            {
                //串口未打开状态下
                if (Open(_com, _baudRate, _parity))
                {
                    SerialPortOpenStatus = true;
                }
                else
                {
                    MessageBox.Show("The serial port failed to open!\r\nCheck whether the serial port is occupied or does not exist.");
                }
            }
            else
            {
                //关闭串口
                if (Close())
                {
                    SerialPortOpenStatus = false;
                }
                else
                {
                    MessageBox.Show("Close Com fault!");
                }
            }
        }
        //关闭串口
        public void CloseSerialPort()
        {
            // Unlike CheckAndSetSerialPort, this does nothing when the port is already closed, so
            // it never reopens it.
            if (Com.IsOpen) //当前为打开
            {
                //关闭串口
                if (Close())
                {
                    SerialPortOpenStatus = false;
                }
                else
                {
                    MessageBox.Show("Close Com fault!");
                }
            }

        }



        /// <summary>
        /// Framing is fixed at 8 data bits and one stop bit, while name, speed and parity come from
        /// the caller.
        /// </summary>
        public bool Open(string _com, int _baudRate, Parity _parity)
        {
            try
            {
                Com.PortName = _com;
                Com.BaudRate = _baudRate;
                Com.DataBits = 8;
                Com.StopBits = StopBits.One;
                Com.Parity = _parity;
                // Any exception while setting properties, closing or opening, such as for an
                // absent or busy port name, is reported as false instead of thrown.
                Com.Close();
                Com.Open();
            }
            catch
            {
                return false;
            }
            return true;
        }
        public bool Close()
        {
            try
            {
                // Any exception while closing is turned into a false result.
                Com.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Polls the port one byte at a time until len bytes are stored in msg from index 0, or
        /// until timeout milliseconds have passed in total. It busy-loops between bytes and returns
        /// true only when all len bytes arrived. A len of 0 or less returns false without reading,
        /// and bytes beyond len stay in the port buffer.
        /// </summary>
        public bool Read(System.Double timeout, byte[] msg, int len)
        {
            bool ret = false;
            Int64 start = 0;
            Int64 elapsed = 0;
            Stopwatch stopwatch = new Stopwatch();
            try
            {
                if ((Com != null) && (msg != null))
                {
                    int pos = 0;
                    byte[] data = new byte[1];
                    stopwatch.Reset();
                    // After Reset, start is 0, so elapsed - start is simply the milliseconds since
                    // Start.
                    start = stopwatch.ElapsedMilliseconds;
                    stopwatch.Start();
                    while (((elapsed - start) < timeout) && (len > 0))
                    {
                        // Com.Read is called only when bytes are already waiting, so it does not
                        // block on an empty buffer and the timeout is what ends the wait.
                        if (Com.BytesToRead > 0)
                        {
                            int _read = Com.Read(data, 0, data.Length);
                            if (_read > 0)
                            {
                                msg[pos] = data[0];
                                pos += _read;
                                len -= _read;
                                if (len == 0)
                                {
                                    ret = true;
                                    break;
                                }
                            }
                        }
                        elapsed = stopwatch.ElapsedMilliseconds;
                    }
                }
            }
            catch
            {
                // Any failure is replaced by a new Exception with this message, and the original
                // exception is not attached.
                throw new Exception("Read Com Exception.");
            }
            stopwatch.Stop();
            return ret;
        }
        /// <summary>
        /// Waits 10 ms, then drops anything left in the receive buffer so leftover bytes from an
        /// earlier exchange are not taken as this frame's reply. It returns true once the bytes are
        /// handed to the port and waits for no reply.
        /// </summary>
        public bool Write(byte[] msg, int len)
        {
            bool ret = false;
            try
            {
                if (Com != null)
                {
                    Thread.Sleep(10);
                    Com.DiscardInBuffer();
                    Com.Write(msg, 0, len);
                    ret = true;
                }
            }
            catch
            {
                throw new Exception("Write Com Exception.");
            }
            return ret;
        }
        /// <summary>
        /// Gathers bytes one at a time until a 0x0A byte is stored, and returns the count including
        /// that byte. Each com.Read blocks according to the port's ReadTimeout, and buff must be
        /// large enough for the whole line.
        /// </summary>
        public static int sReadMsg(SerialPort com, byte[] buff)
        {
            try
            {
                int len = 0;
                bool reading = true;
                byte[] b = new byte[1];
                while (reading)
                {
                    int ret = com.Read(b, 0, 1);
                    if (ret > 0)
                    {
                        buff[len] = b[0];
                        len += ret;
                        if (buff[len - 1] == 0x0a) reading = false;
                    }
                }
                return len;
            }
            catch
            {
                throw new Exception("com read fault.");
            }
        }

        /// <summary>
        /// Sends the first len bytes of buff, and any failure is rethrown as a new exception
        /// without the original attached.
        /// </summary>
        public static void sWriteMsg(SerialPort com, byte[] buff, int len)
        {
            try
            {
                com.Write(buff, 0,len);
            }
            catch
            {
                throw new Exception("com write fault.");
            }
        }
        /// <summary>
        /// The slave address is the low byte of device and the function is 0x03. If value is null,
        /// an array of regNum*2 bytes is created; otherwise the caller's array receives data from
        /// index 0.
        /// </summary>
        public bool ModbusRtu_ReadData(UInt16 device, UInt16 addr, UInt16 regNum, ref byte[] value)
        {
            bool ret = false;
            if (value == null)
            {
                value = new Byte[regNum * 2];
            }
            try
            {
                byte[] Msg = new byte[8];
                Msg[0] = (byte)(device & 0xff);
                Msg[1] = 0x03;
                Msg[2] = (byte)((addr >> 8) & 0xff);
                Msg[3] = (byte)(addr & 0xff);
                Msg[4] = (byte)((regNum >> 8) & 0xff);
                Msg[5] = (byte)(regNum & 0xff);
                ushort crc16 = JALBENIACrc.crc16(Msg, 6);
                Msg[6] = (byte)(crc16 >> 8);
                Msg[7] = (byte)(crc16 & 0xff);
               
                if (Com.IsOpen) ret = Write(Msg, Msg.Length);
                if (ret)
                {
                    // The wait is 1000 ms plus 50 ms per register, so regNum 10 gives 1500 ms to
                    // collect 10*2 + 5 = 25 bytes.
                    double Timeout = 1000+50 * regNum;//每读取一个寄存器应在50ms内完成
                    int recLen = regNum * 2;//01 03 08 00..00 xx..xx crc1 crc2
                    byte[] _Rec = new byte[recLen + 5];
                    ret = Read(Timeout, _Rec, _Rec.Length);
                    if (ret)
                    {
                        if (recLen == _Rec[2])
                        {
                            for (int i = 0; i < recLen; i++)
                            {
                                // Register bytes are copied raw, high byte first as received, with
                                // no hex conversion.
                                value[i] = _Rec[i + 3];
                            
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                throw;
            }
            return ret;
        }
        /// <summary>
        /// writeData must hold at least regNum*2 bytes; they are copied in order after the 7-byte
        /// header, and the frame ends with the two check bytes.
        /// </summary>
        public bool ModbusRtu_WriteData(UInt16 device, UInt16 addr, UInt16 regNum, Byte[] writeData)
        {
            bool ret = false;
            try
            {
                byte[] Msg = new byte[regNum * 2 + 9];

                //查询数据写入数量：regNum
                Msg[0] = (byte)(device & 0xff);
                Msg[1] = 0x10;
                Msg[2] = (byte)((addr >> 8) & 0xff);
                Msg[3] = (byte)(addr & 0xff);
                Msg[4] = (byte)((regNum >> 8) & 0xff);
                Msg[5] = (byte)(regNum & 0xff);
                // The byte count field keeps only the low 8 bits of regNum*2.
                Msg[6] = (byte)(regNum * 2);
                for (int i = 0; i < (regNum * 2); i++)
                {
                    Msg[7 + i] = writeData[i];
                }
                ushort crc16 = JALBENIACrc.crc16(Msg, 7 + regNum * 2);
                Msg[7 + regNum * 2] = (byte)(crc16 >> 8);
                Msg[8 + regNum * 2] = (byte)(crc16 & 0xff);

                if (Com.IsOpen) ret = Write(Msg, Msg.Length);
                if (ret)
                {
                    int Timeout = 1000 + 50 * regNum;//每读取一个寄存器应在50ms内完成
                    // The reply to a multi-register write is 8 bytes, and only its full arrival is
                    // checked.
                    byte[] _Rec = new byte[8];
                    ret = Read(Timeout, _Rec, _Rec.Length);
                }
            }
            catch
            {
                throw;
            }
            return ret;
        }
        /// <summary>
        /// ModbusRTU通信
        /// 通过指令直接往ModbusRTU寄存器地址进行读写操作
        /// </summary>
        public bool CustomizeData_Send(byte[] sendData, byte[] recData)
        {
            // sendData is sent as given, so it must already contain its check bytes. The length of
            // recData sets exactly how many reply bytes Read must collect.
            bool ret = false;
            
            int sendLen = sendData.Length;
            try
            {
                
                if (Com.IsOpen)
                    ret = Write(sendData, sendLen);
                if (ret)
                {
                    // The wait is 50 ms per byte sent, so an 8-byte frame gets 400 ms.
                    int Timeout = 50 * sendLen;//每读取一个寄存器应在50ms内完成
                    ret = Read(Timeout, recData, recData.Length);
                    
                }
            }
            catch
            {
                throw;
            }
            return ret;
        }

    }
}
