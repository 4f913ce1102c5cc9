namespace CK_ModbusRtu
{
    public class JALBENIACrc
    {
        /// <summary>
        /// Modbus RTU CRC-16 (init 0xFFFF, reflected polynomial 0xA001) over the first len bytes.
        /// The two bytes come back swapped, so that the caller's high byte first puts the CRC's
        /// low byte first on the wire, as Modbus sends it.
        /// </summary>
        public static ushort crc16(byte[] msg, int len)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= msg[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 1) != 0)
                    {
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    }
                    else
                    {
                        crc = (ushort)(crc >> 1);
                    }
                }
            }
            return (ushort)((crc << 8) | (crc >> 8));
        }
    }
}
