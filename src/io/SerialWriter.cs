/*
 * Packs a column's compiled value array into the bit stream that SerialReader reads back. Each of
 * the rowCount + 1 values is appended as a bitWidth-bit field. Whenever 16 bits (32 for the int
 * array) have gathered, the oldest are emitted as a little-endian word into a 1000-byte buffer,
 * which is flushed when full and at the end. The array type and word size follow the same cutoffs
 * the reader uses.
 */
namespace irdbProvider.io
{
    public class SerialWriter
    {
        /// <summary>
        /// 1000 is a multiple of both 2 and 4, so pos lands exactly on BufferSize with either word
        /// size. It need not equal the reader's IO_BUFFER_SIZE because the output is one continuous
        /// stream.
        /// </summary>
        private const int BufferSize = 1000;

        public static void write(InMemoryColumnBase column, BinaryWriterArray writer)
        {
            int valueCount = column.getValueCount();
            int rowCount = column.getRowCount();
            int[] masks = InMemoryTable.bitMasks;
            ulong[] masksL = InMemoryTable.bitMasksL;
            // Must match the width SerialReader computes from the same value count, or every row
            // after the first is misaligned.
            int bitWidth = Util.noBits(valueCount + 1);
            int bits = 0;
            int pendingBits = 0;
            int pos = 0;
            byte[] buffer = new byte[BufferSize];
            ushort word = 0;

            if (valueCount < InMemoryDatabase.BYTE_CUTOFF)
            {
                byte[] values = column.getCompiledValuedArraybyte();
                for (int row = 0; row <= rowCount; row++)
                {
                    // The new value goes into the low bits freed by the shift at the end of the
                    // previous iteration. Once 16 or more bits are pending, the top 16 form the
                    // next word, low byte first.
                    bits |= values[row];
                    pendingBits += bitWidth;
                    if (pendingBits >= 16)
                    {
                        pendingBits -= 16;
                        word = (ushort)(bits >> pendingBits);
                        buffer[pos] = (byte)word;
                        buffer[pos + 1] = (byte)(word >> 8);
                        pos += 2;
                        if (pos == BufferSize)
                        {
                            writer.Write(buffer, 0, BufferSize);
                            pos = 0;
                        }
                        // Only the pendingBits not yet written are kept before the next shift.
                        bits &= masks[pendingBits];
                    }
                    // Shifting after each value makes room for the next one, which leaves one
                    // extra shift after the last row for the tail to undo.
                    bits <<= bitWidth;
                }
                // The tail undoes the extra shift and moves the remaining bits to the top of a
                // zero-padded word, matching the reader's most-significant-first order. For
                // bitWidth 5 and rowCount 9, 50 bits give 3 full words and 2 pending bits. A
                // fourth word holding 2 data bits is then written, making 8 bytes as the reader
                // expects.
                if (pendingBits > 0)
                {
                    bits >>= bitWidth;
                    bits <<= 16 - pendingBits;
                    word = (ushort)bits;
                    buffer[pos] = (byte)word;
                    buffer[pos + 1] = (byte)(word >> 8);
                    pos += 2;
                }
                // Writes whatever is still buffered, including a tail word; nothing is written
                // when the last flush emptied the buffer.
                if (pos > 0)
                {
                    writer.Write(buffer, 0, pos);
                }
            }
            else if (valueCount < InMemoryDatabase.USHORT_CUTOFF)
            {
                ushort[] values = column.getCompiledValuedArrayushort();
                for (int row = 0; row <= rowCount; row++)
                {
                    bits |= values[row];
                    pendingBits += bitWidth;
                    if (pendingBits >= 16)
                    {
                        pendingBits -= 16;
                        word = (ushort)(bits >> pendingBits);
                        buffer[pos] = (byte)word;
                        buffer[pos + 1] = (byte)(word >> 8);
                        pos += 2;
                        if (pos == BufferSize)
                        {
                            writer.Write(buffer, 0, BufferSize);
                            pos = 0;
                        }
                        bits &= masks[pendingBits];
                    }
                    bits <<= bitWidth;
                }
                if (pendingBits > 0)
                {
                    bits >>= bitWidth;
                    bits <<= 16 - pendingBits;
                    word = (ushort)bits;
                    buffer[pos] = (byte)word;
                    buffer[pos + 1] = (byte)(word >> 8);
                    pos += 2;
                }
                if (pos > 0)
                {
                    writer.Write(buffer, 0, pos);
                }
            }
            else
            {
                // The int branch accumulates in a ulong and emits 32-bit words, leaving room for
                // up to 31 pending bits plus a new value.
                int[] values = column.getCompiledValuedArrayint();
                ulong bitsL = 0ul;
                uint dword = 0u;
                for (int row = 0; row <= rowCount; row++)
                {
                    bitsL |= (ulong)values[row];
                    pendingBits += bitWidth;
                    if (pendingBits >= 32)
                    {
                        pendingBits -= 32;
                        dword = (uint)(bitsL >> pendingBits);
                        buffer[pos] = (byte)dword;
                        buffer[pos + 1] = (byte)(dword >> 8);
                        buffer[pos + 2] = (byte)(dword >> 16);
                        buffer[pos + 3] = (byte)(dword >> 24);
                        pos += 4;
                        if (pos == BufferSize)
                        {
                            writer.Write(buffer, 0, BufferSize);
                            pos = 0;
                        }
                        bitsL &= masksL[pendingBits];
                    }
                    bitsL <<= bitWidth;
                }
                // Same tail handling as above, with 32-bit words and four output bytes.
                if (pendingBits > 0)
                {
                    bitsL >>= bitWidth;
                    bitsL <<= 32 - pendingBits;
                    dword = (uint)bitsL;
                    buffer[pos] = (byte)dword;
                    buffer[pos + 1] = (byte)(dword >> 8);
                    buffer[pos + 2] = (byte)(dword >> 16);
                    buffer[pos + 3] = (byte)(dword >> 24);
                    pos += 4;
                }
                if (pos > 0)
                {
                    writer.Write(buffer, 0, pos);
                }
            }
        }
    }
}
