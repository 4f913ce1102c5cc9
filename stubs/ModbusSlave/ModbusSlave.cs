// Stand-in for the Modbus RTU device at the other end of the RS485 line (there is no
// hardware here): a plain slave on one end of a socat pseudo-terminal pair. One bank of
// holding registers, all zero at start; it answers function 0x03 (read) and 0x10 (write)
// for any station address, checks each request's CRC the standard way (low byte first) and
// ignores a frame whose CRC is wrong or whose function it does not know, as a device does.
// Run: mono ModbusSlave.exe /tmp/ttyCK1   (with stubs/ptylines.so in LD_PRELOAD)
using System;
using System.IO.Ports;
using System.Threading;

namespace ModbusRtuStubs
{
    public class ModbusSlave
    {
        private readonly ushort[] registers = new ushort[65536];
        private readonly SerialPort port;
        private volatile bool running = true;
        private Thread thread;

        public ModbusSlave(string portName)
        {
            // The silence that ends a partial frame.
            port = new SerialPort(portName, 19200) { ReadTimeout = 100 };
            port.Open();
        }

        public static void Main(string[] args)
        {
            ModbusSlave slave = new ModbusSlave(args[0]);
            Console.WriteLine("stand-in device on " + args[0]);
            slave.Serve();
        }

        public void Start()
        {
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            thread.Join();
            port.Close();
        }

        private void Serve()
        {
            byte[] frame = new byte[7 + 255 + 2];
            int len = 0;
            while (running)
            {
                try
                {
                    frame[len++] = (byte)port.ReadByte();
                }
                catch (TimeoutException)
                {
                    len = 0;
                    continue;
                }
                if (len == FrameLength(frame, len))
                {
                    Answer(frame, len);
                    len = 0;
                }
                else if (len == frame.Length)
                {
                    len = 0;
                }
            }
        }

        // The length of a request by its function; an unknown one runs until the line is silent.
        private static int FrameLength(byte[] frame, int len)
        {
            if (len >= 2 && frame[1] == 0x03) return 8;
            if (len >= 7 && frame[1] == 0x10) return 9 + frame[6];
            return int.MaxValue;
        }

        private void Answer(byte[] frame, int len)
        {
            int crc = Crc(frame, len - 2);
            if (frame[len - 2] != (crc & 0xff) || frame[len - 1] != (crc >> 8)) return;
            int start = frame[2] << 8 | frame[3];
            int count = frame[4] << 8 | frame[5];
            byte[] reply;
            if (start + count > registers.Length)
            {
                // Exception 02: illegal data address.
                reply = new byte[] { 0, (byte)(frame[1] | 0x80), 0x02, 0, 0 };
            }
            else if (frame[1] == 0x03)
            {
                reply = new byte[5 + count * 2];
                reply[2] = (byte)(count * 2);
                for (int i = 0; i < count; i++)
                {
                    reply[3 + i * 2] = (byte)(registers[start + i] >> 8);
                    reply[4 + i * 2] = (byte)registers[start + i];
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    registers[start + i] = (ushort)(frame[7 + i * 2] << 8 | frame[8 + i * 2]);
                }
                reply = new byte[8];
                Array.Copy(frame, reply, 6);
            }
            reply[0] = frame[0];
            reply[1] |= frame[1];
            crc = Crc(reply, reply.Length - 2);
            reply[reply.Length - 2] = (byte)crc;
            reply[reply.Length - 1] = (byte)(crc >> 8);
            port.Write(reply, 0, reply.Length);
        }

        // Standard Modbus CRC-16: init 0xFFFF, reflected polynomial 0xA001.
        private static int Crc(byte[] data, int len)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }
}
