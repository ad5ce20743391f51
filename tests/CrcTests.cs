/*
 * Checks the CRC routine against its 0x31C3 check value. It also checks that the length argument,
 * not the array size, limits the bytes hashed: a row plus two bytes copied out must match the
 * longer buffer's prefix.
 */
using System;
using Xunit;

namespace Falcon16Programmer.Tests
{
    public class CrcTests
    {
        [Fact]
        public void GetMessageCrc_GivesCheckValueAndTakesOnlyLengthBytes()
        {
            Assert.Equal(0x31C3, crc.TestCRC());

            byte[] rowBuffer = new byte[frmFalconProgrammer.FLASH_ROW_SIZE + 64];
            new Random(1).NextBytes(rowBuffer);
            byte[] row = new byte[frmFalconProgrammer.FLASH_ROW_SIZE + 2];
            Array.Copy(rowBuffer, row, row.Length);
            Assert.Equal(crc.getMessageCrc(row, (UInt32)row.Length, 0),
                crc.getMessageCrc(rowBuffer, frmFalconProgrammer.FLASH_ROW_SIZE + 2, 0));
        }
    }
}
