// A caller's part: opens the port from the configuration, writes a new label ID, reads it
// back, reads the label status and closes the port.
// Usage: mono Example.exe [port name]
using System;
using System.IO.Ports;
using CK_ModbusRtu;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            CCK_ModbusRtu rfid = new CCK_ModbusRtu();
            CCK_ModbusRtuConst.CCK_ModbusRtuConfig config = new CCK_ModbusRtuConst.CCK_ModbusRtuConfig();
            if (args.Length > 0) config.RS485Com = args[0];
            rfid.setckrfidconfig(config);

            CCK_ModbusRtuConst.CCK_ModbusRtuConfig used = rfid.getckrfidconfig();
            rfid.CheckAndSetSerialPort(used.RS485Com, used.RS485ComBaudRate, Parity.None);
            if (!rfid.SerialPortOpenStatus) return 1;
            Console.WriteLine("port " + used.RS485Com + " open at " + used.RS485ComBaudRate);

            string written;
            Console.WriteLine("write label: " + rfid.WriteRFIDLabelData(out written) + ", ID " + written);
            string read;
            Console.WriteLine("read label: " + rfid.ReadFRIDLabelData(out read) + ", ID " + read);
            Console.WriteLine("label status OK: " + rfid.ReadFRIDLabelDataOK());

            rfid.CloseSerialPort();
            return 0;
        }
    }
}
