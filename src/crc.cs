using System;

namespace Falcon16Programmer
{
    // CRC-16 with the CCITT polynomial 0x1021, most significant bit first, no reflection and no
    // final XOR, as sent in the header and row packets.
    class crc
    {
        private const UInt16 POLYNOMIAL = 0x1021;

        /// <summary>
        /// Returns the CRC of the first length bytes of message, starting from startValue.
        /// </summary>
        public static UInt16 getMessageCrc(byte[] message, UInt32 length, UInt16 startValue)
        {
            UInt16 crcValue = startValue;

            for (UInt32 i = 0; i < length; i++)
            {
                crcValue ^= (UInt16)(message[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crcValue & 0x8000) != 0)
                    {
                        crcValue = (UInt16)((crcValue << 1) ^ POLYNOMIAL);
                    }
                    else
                    {
                        crcValue = (UInt16)(crcValue << 1);
                    }
                }
            }
            return crcValue;
        }

        /// <summary>
        /// Self-test: the CRC of the ASCII bytes "123456789" from 0, which should be 0x31C3.
        /// </summary>
        public static UInt16 TestCRC()
        {
            byte[] checkData = System.Text.Encoding.ASCII.GetBytes("123456789");
            return getMessageCrc(checkData, (UInt32)checkData.Length, 0);
        }
    }
}
