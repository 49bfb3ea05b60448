namespace Peldevia.Helper
{
    public class CRCCalculator
    {
        /// <summary>
        /// CRC-16/CCITT: polynomial 0x1021, initial value 0xFFFF, not reflected, no final xor.
        /// </summary>
        public static ushort Cal_CRC16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    else
                        crc = (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
