/*
 * Unit tests of BitVector's most-significant-bit-first layout, its range copy between overlapping
 * ranges, its 20-bit word packing, and the CRC generator; none of them open a driver. The assembly
 * attribute turns off parallel runs for every test class, because other tests change environment
 * variables and the static COMMIF mode.
 */
using System.Text;
using Xunit;
using ZalteVan.COMMIFNet;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalteVan.COMMIFNet.Tests
{
    public class BitVectorTests
    {
        [Fact]
        public void A20BitHeaderIsLaidOutAsTheSDAAdapterLaysItOut()
        {
            int command = 0x2A5C3;
            BitVector vector = new BitVector(24);
            vector.Range(0, 19).SetValue(command);
            // 0x2A5C3 in bits 0..19 fills the bytes 0x2A, 0x5C and 0x30, with the last four bits
            // left zero.
            Assert.Equal(new byte[] { (byte)(command >> 12), (byte)(command >> 4), (byte)((command & 0xF) << 4) }, vector.ToArray());

            vector.Range(0, 7).SetValue(0x94);
            Assert.Equal(0x94, vector.Bytes[0]);
        }

        [Fact]
        public void OverlappingShiftsBy20BitsKeepTheData()
        {
            byte[] data = { 0x12, 0x34, 0x56, 0x78, 0x9A };
            BitVector vector = new BitVector(8 * 8);
            vector.CopyFrom(data, 0, data.Length);
            // Shifts 40 bits right by 20 within 64: the target starts after the source, so the
            // copy runs from the end and reads each source bit before it is overwritten.
            vector.Range(20, 40 + 20 - 1).SetValue(vector.Range(0, 40 - 1));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x51, 0x23, 0x45, 0x67, 0x89, 0xA0 }, vector.ToArray());

            // Shifting back runs front to back, and the first five bytes regain the original data.
            vector.Range(0, 40 - 1).SetValue(vector.Range(20, 40 + 20 - 1));
            Assert.Equal(data, vector.ToArray(5));
        }

        [Fact]
        public void TwentyBitWordsRunMostSignificantBitFirst()
        {
            BitVector vector = new BitVector(new byte[] { 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC });
            // 48 bits hold two 20-bit words; the last eight bits are ignored.
            Assert.Equal(new[] { 0x12345, 0x6789A }, vector.ToArray20());

            // One word rewrites only bits 0..19, so the low nibble 6 of byte 2 survives and the
            // byte becomes 0xB6.
            vector.CopyFrom20(new[] { 0xFEDCB });
            Assert.Equal(new byte[] { 0xFE, 0xDC, 0xB6, 0x78, 0x9A, 0xBC }, vector.ToArray());
            int[] words = new int[2];
            vector.CopyTo20(words);
            Assert.Equal(new[] { 0xFEDCB, 0x6789A }, words);
        }

        [Fact]
        public void CrcIsXmodemAndACorruptedFrameFailsTheCheck()
        {
            CrcGenerator crc = new CommifAdapter().CRCGenerator;
            byte[] frame = new byte[11];
            Encoding.ASCII.GetBytes("123456789").CopyTo(frame, 0);
            // 0x31C3 is the standard XMODEM check value for ASCII "123456789".
            Assert.Equal(0x31C3, crc.GenerateCRC(frame, 9));

            crc.AddCRC(frame, 9);
            crc.CheckCRC(frame, 9);
            // The unchanged frame passed at the line before; flipping one data bit must now fail
            // with DeviceException.
            frame[4] ^= 0x01;
            Assert.Throws<DeviceException>(() => crc.CheckCRC(frame, 9));
        }
    }
}
