/*
 * Computes a table-driven 16-bit CRC, most significant bit first, with initial value 0 and no
 * final XOR. The constructor precomputes one remainder per byte value from the polynomial, and
 * GenerateCRC folds a message through that table one byte at a time. AddCRC appends the result
 * big-endian after the data. CheckCRC runs the CRC over the data plus its two CRC bytes, which
 * yields 0 when they match.
 */
namespace ZalteVan.COMMIFNet
{
    class CrcGenerator
    {
        private ushort poly;
        private int width;
        private ulong topBit;

        private ushort[] table;

        public CrcGenerator(ushort poly)
        {
            this.poly = poly;

            this.table = new ushort[256];

            width = 16;
            // Gives the mask 0x8000, the high bit tested before each shift.
            topBit = (ulong)(1 << (this.width - 1));

            // build CRC-16 table
            ushort remainder;
            int incr;
            for (incr = 0; incr < 256; incr++)
            {
                // prepare remainder
                remainder = (ushort)(incr << (width - 8));
                int ib;
                for (ib = 8; ib > 0; ib--)
                {
                    // divide
                    if ((remainder & topBit) > 0)
                    {
                        remainder = (ushort)((remainder << 1) ^ poly);
                    }
                    else
                    {
                        remainder = (ushort)(remainder << 1);
                    }
                }
                table[incr] = remainder;
            }
        }

        public ushort GenerateCRC(byte[] message, int len)
        {
            // generate
            ushort remainder = 0x0000;
            int b;
            for (b = 0; b < len; b++)
            {
                // regenerate the remainder
                byte val = (byte)(message[b] ^ (remainder >> (width - 8)));
                // The high byte of the remainder, XORed with the next message byte, indexes the
                // table.
                remainder = (ushort)(table[val] ^ (remainder << 8));
            }

            return remainder;
        }

        public void AddCRC(byte[] outdata, int n)
        {
            // outdata must hold at least n + 2 bytes, and the high byte is written first.
            ushort remainder = GenerateCRC(outdata, n);

            // replace the CRC in the output
            outdata[n] = (byte)(remainder >> 8);
            outdata[n + 1] = (byte)(remainder & 0xFF);
        }

        public void CheckCRC(byte[] indata, int n)
        {
            // verify the result
            ushort remainder = GenerateCRC(indata, n + 2);
            if (remainder != 0)
            {
                throw new DeviceException("The CRC returning from the device failed.  The data may have been corrupted.");
            }
        }
    }
}
