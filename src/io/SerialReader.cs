/*
 * Rebuilds a column's compiled value array from the packed stream written by SerialWriter. Each of
 * the rowCount + 1 entries takes bitWidth bits, stored most significant first inside little-endian
 * words. The words are 16-bit when the array type is byte or ushort and 32-bit for int. The stream
 * is read in IO_BUFFER_SIZE chunks through readChunk, and the finished array goes to the column
 * through the setter that matches its value count.
 */
using System;

namespace irdbProvider.io
{
    public class SerialReader
    {
        public void read(InMemoryColumnBase column, BinaryReaderArray reader)
        {
            int[] masks = InMemoryTable.bitMasks;
            ulong[] masksL = InMemoryTable.bitMasksL;
            int valueCount = column.getValueCount();
            int rowCount = column.getRowCount();
            // Every row takes this many bits. SerialWriter derives the same width from the same
            // value count, which keeps the two in step.
            int bitWidth = Util.noBits(valueCount + 1);

            byte[] buffer = null;
            int bufferPos = 0;
            int bits = 0;
            ulong bitsL = 0ul;
            int bitsAvailable = 0;
            long bytesLeft;
            // Bytes to read are the total bits rounded up to whole words. For bitWidth 5 and
            // rowCount 9, 10 rows need 50 bits: (15 + 50) >> 4 is 4 words, and << 1 gives 8 bytes.
            // In the 32-bit case, bitWidth 20 and rowCount 3 give 80 bits: (31 + 80) >> 5 is 3
            // words, or 12 bytes.
            if (valueCount < InMemoryDatabase.USHORT_CUTOFF)
            {
                bytesLeft = ((15L + bitWidth * (rowCount + 1L)) >> 4) << 1;
            }
            else
            {
                bytesLeft = ((31L + bitWidth * (rowCount + 1L)) >> 5) << 2;
            }

            if (valueCount < InMemoryDatabase.BYTE_CUTOFF)
            {
                byte[] values = new byte[rowCount + 1];
                for (int row = 0; row <= rowCount; row++)
                {
                    // A new word is pulled only when fewer than bitWidth bits remain, and it lands
                    // below the leftover bits. With bitWidth 5, the first word yields rows at
                    // shifts 11, 6 and 1. On the fourth row 1 bit is left, a second word makes 17,
                    // and the value is taken at shift 12: one old bit and four new.
                    if (bitsAvailable < bitWidth)
                    {
                        // bufferPos returns to 0 only at IO_BUFFER_SIZE, so the next chunk is
                        // fetched just as the current one is used up. This needs IO_BUFFER_SIZE to
                        // be a multiple of the word size.
                        if (bufferPos == 0)
                        {
                            buffer = readChunk(reader, ref bytesLeft);
                        }
                        bits = bits << 16 | buffer[bufferPos + 1] << 8 | buffer[bufferPos];
                        bitsAvailable += 16;
                        bufferPos += 2;
                        if (bufferPos == InMemoryDatabase.IO_BUFFER_SIZE)
                        {
                            bufferPos = 0;
                        }
                    }
                    // The value is the top bitWidth of the available bits, and the mask indexed by
                    // the remaining count then keeps only the unread bits for the next row.
                    bitsAvailable -= bitWidth;
                    values[row] = (byte)(bits >> bitsAvailable);
                    bits &= masks[bitsAvailable];
                }
                column.setCompiledValuedArraybyte(values);
                return;
            }

            if (valueCount < InMemoryDatabase.USHORT_CUTOFF)
            {
                ushort[] values = new ushort[rowCount + 1];
                for (int row = 0; row <= rowCount; row++)
                {
                    if (bitsAvailable < bitWidth)
                    {
                        if (bufferPos == 0)
                        {
                            buffer = readChunk(reader, ref bytesLeft);
                        }
                        bits = bits << 16 | buffer[bufferPos + 1] << 8 | buffer[bufferPos];
                        bitsAvailable += 16;
                        bufferPos += 2;
                        if (bufferPos == InMemoryDatabase.IO_BUFFER_SIZE)
                        {
                            bufferPos = 0;
                        }
                    }
                    bitsAvailable -= bitWidth;
                    values[row] = (ushort)(bits >> bitsAvailable);
                    bits &= masks[bitsAvailable];
                }
                column.setCompiledValuedArrayushort(values);
                return;
            }

            // Value counts of USHORT_CUTOFF and above use an int array and a 64-bit accumulator,
            // so 32 new bits plus up to bitWidth - 1 leftover bits still fit.
            int[] intValues = new int[rowCount + 1];
            for (int row = 0; row <= rowCount; row++)
            {
                if (bitsAvailable < bitWidth)
                {
                    if (bufferPos == 0)
                    {
                        buffer = readChunk(reader, ref bytesLeft);
                    }
                    bitsL = bitsL << 32
                        | (ulong)buffer[bufferPos + 3] << 24
                        | (ulong)buffer[bufferPos + 2] << 16
                        | (ulong)buffer[bufferPos + 1] << 8
                        | buffer[bufferPos];
                    bitsAvailable += 32;
                    bufferPos += 4;
                    if (bufferPos == InMemoryDatabase.IO_BUFFER_SIZE)
                    {
                        bufferPos = 0;
                    }
                }
                bitsAvailable -= bitWidth;
                intValues[row] = (int)(bitsL >> bitsAvailable);
                bitsL &= masksL[bitsAvailable];
            }
            column.setCompiledValuedArrayint(intValues);
        }

        /// <summary>
        /// Reads at most IO_BUFFER_SIZE bytes and counts them off bytesLeft, so the last chunk is
        /// the short remainder. A stream that ends first throws EndOfStreamException.
        /// </summary>
        private static byte[] readChunk(BinaryReaderArray reader, ref long bytesLeft)
        {
            int size = bytesLeft < InMemoryDatabase.IO_BUFFER_SIZE ? (int)bytesLeft : InMemoryDatabase.IO_BUFFER_SIZE;
            bytesLeft -= size;
            byte[] chunk = reader.ReadBytes(size);
            if (chunk.Length != size)
            {
                throw new System.IO.EndOfStreamException("Read " + chunk.Length + " of " + size + " bytes of a column.");
            }
            return chunk;
        }
    }
}
