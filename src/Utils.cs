/*
 * Small static helpers: a power-of-two test for the sizes the device reports, formatting of the
 * bootloader version byte, and the one-byte additive checksum used on page transfers in both
 * directions.
 */
using System;

namespace sw_uploader
{
    public class Utils
    {
        /// <summary>
        /// Counts set bits over all 32 positions and returns false as soon as a second bit appears.
        /// So 128 gives true, 96 gives false, and 0, with no bits set, gives true.
        /// </summary>
        public static bool IsPowerOf2(uint val)
        {
            int bitOnCounter = 0;
            int bitCount = ((sizeof(uint)) * 8);
            for (int i = 0; i < bitCount; ++i)
            {
                if ((val & 0x01) == 1)
                {
                    bitOnCounter++;
                }

                val = val >> 1;

                if (bitOnCounter > 1)
                {
                    return false;
                }
            }

            return true;
        }

        public static string BootloaderVersionToString(byte version)
        {
            byte major, minor;


            // For example, 0x10 gives "1.0" and 0x21 gives "2.1". A minor above 9 prints as two
            // digits, so 0x1A gives "1.10".
            major = (byte)(version >> 4);
            minor = (byte)(version & 0x000F);

            return String.Format("{0}.{1}", major, minor);
        }

        public static byte ComputeChecksum(byte[] buffer, int offset, int count)
        {
            byte sum = 0;

            for (int i = 0; i < count; ++i)
            {
                byte data = buffer[offset + i];

                // The sum wraps modulo 256: adding 100 to 200 gives 44.
                sum = (byte)(sum + data);
            }
            
            return sum;
        }
    }
}
