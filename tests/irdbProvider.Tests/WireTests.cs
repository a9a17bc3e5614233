/*
 * Checks that arrays survive a round trip through BinaryWriterArray and BinaryReaderArray, and
 * that ByteArray sorting places empty values last.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using irdbProvider.io;
using Xunit;

namespace irdbProvider.Tests
{
    public class WireTests
    {
        [Fact]
        public void BulkArraysReadBackWhatWasWrittenAndStopAtTheStreamsEnd()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriterArray writer = new BinaryWriterArray(stream);
            writer.Write(new decimal[] { 12.5m, -0.001m, decimal.MaxValue, 99m }, 1);
            writer.Write(1.25m);
            writer.Flush();
            stream.Position = 0;
            BinaryReaderArray reader = new BinaryReaderArray(stream);
            // Four values were written with a second argument of 1, but reading three with 1 gives
            // a fourth slot of 0m, not 99m. The next read then starts at the separately written
            // 1.25m.
            Assert.Equal(new decimal[] { 12.5m, -0.001m, decimal.MaxValue, 0m }, reader.ReadDecimals(3, 1));
            Assert.Equal(new decimal[] { 1.25m }, reader.ReadDecimals(1, 0));

            // Six bytes cannot hold two four-byte ints. The task with a five-second wait turns a
            // hang into a test failure.
            Task<Exception> shortRead = Task.Run(() => Record.Exception(() => new BinaryReaderArray(new MemoryStream(new byte[6])).ReadInts(2, 0)));
            Assert.True(shortRead.Wait(5000));
            Assert.IsType<EndOfStreamException>(shortRead.Result);
        }

        [Fact]
        public void NullBinaryValuesSortLastAndEqualEachOther()
        {
            ByteArray[] values = { new ByteArray(), new ByteArray(new byte[] { 2 }), new ByteArray(), new ByteArray(new byte[] { 1, 5 }) };
            // Two empty values compare as equal.
            Assert.Equal(0, values[0].CompareTo(values[2]));
            Array.Sort(values);
            Assert.Equal(new byte[] { 1, 5 }, values[0].bytes);
            Assert.Equal(new byte[] { 2 }, values[1].bytes);
            Assert.Null(values[3].bytes);
        }
    }
}
