/*
 * Tests how IRDBParameterCollection turns .NET parameter values into typed ImpVar variables.
 * SendAndReadBack writes every variable with a BinaryWriter and reads them back with
 * ImpExtensions.Read. This shows that each value survives the binary round trip with its type,
 * that values are converted when an explicit DbType is set, and that unsupported, unparseable or
 * duplicate parameters are refused when the collection is converted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using irdbProvider;
using irdbProvider.io;
using Xunit;

namespace irdbProvider.Tests
{
    public class ParameterTests
    {
        private static List<ImpVar> SendAndReadBack(IRDBParameterCollection parameters)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // Conversion and validation happen here, when the collection is turned into a
            // name-keyed dictionary. Any refusal is thrown from this call.
            Dictionary<string, ImpVar> sent = parameters.getIRDBParameters();
            foreach (ImpVar variable in sent.Values)
            {
                variable.Write(writer);
            }
            writer.Flush();
            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            List<ImpVar> read = new List<ImpVar>();
            for (int i = 0; i < sent.Count; i++)
            {
                read.Add(ImpExtensions.Read(reader));
            }
            // Every written variable must be read back by exactly one Read with no bytes left
            // over. A type whose Write and Read disagree in length would leave the stream short or
            // unconsumed.
            Assert.Equal(stream.Length, stream.Position);
            return read;
        }

        [Fact]
        public void EachValueCrossesTheWireAsItsTypedVariable()
        {
            IRDBCommand cmd = new IRDBCommand();
            DateTime when = new DateTime(2024, 2, 29, 13, 45, 10);
            cmd.Parameters.AddWithValue("s", "text");
            cmd.Parameters.AddWithValue("nothing", null);
            cmd.Parameters.AddWithValue("i", 42);
            cmd.Parameters.AddWithValue("l", 5000000000L);
            cmd.Parameters.AddWithValue("m", 12.5m);
            cmd.Parameters.AddWithValue("d", 2.25);
            cmd.Parameters.AddWithValue("b", true);
            cmd.Parameters.AddWithValue("t", when);
            // An explicit DbType decides the variable's type. DBNull with DateTime gives a null
            // DATETIME, and an untyped null from AddWithValue gives a null STRING.
            cmd.Parameters.Add("noDate", DbType.DateTime).Value = DBNull.Value;
            // Values are converted to the declared DbType: the string "17" is parsed to 17, the
            // double 3.9 becomes the Int32 3, and the long 7 becomes the double 7.0.
            cmd.Parameters.Add("parsed", DbType.Int32).Value = "17";
            cmd.Parameters.Add("narrowed", DbType.Int32).Value = 3.9;
            cmd.Parameters.Add("widened", DbType.Double).Value = 7L;

            List<ImpVar> read = SendAndReadBack(cmd.Parameters);

            Assert.Equal("text", read[0].getValue());
            Assert.True(read[1].isNull());
            Assert.Equal(ImpDataTypes.STRING, read[1].getDataType());
            Assert.Equal(42, read[2].getValue());
            Assert.Equal(5000000000L, read[3].getValue());
            Assert.Equal(12.5m, read[4].getValue());
            Assert.Equal(2.25, read[5].getValue());
            Assert.Equal(true, read[6].getValue());
            Assert.Equal(when, read[7].getValue());
            Assert.True(read[8].isNull());
            Assert.Equal(ImpDataTypes.DATETIME, read[8].getDataType());
            Assert.Equal(17, read[9].getValue());
            Assert.Equal(3, read[10].getValue());
            Assert.Equal(7.0, read[11].getValue());
        }

        [Fact]
        public void ValuesThatCannotBeSentAreRefused()
        {
            IRDBCommand cmd = new IRDBCommand();
            // A string that cannot be parsed as the declared Int32 is refused, and the message
            // names the value.
            cmd.Parameters.Add("n", DbType.Int32).Value = "forty";
            Exception ex = Assert.Throws<Exception>(() => cmd.Parameters.getIRDBParameters());
            Assert.Contains("Cannot parse forty", ex.Message);

            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("g", Guid.NewGuid());
            ex = Assert.Throws<Exception>(() => cmd.Parameters.getIRDBParameters());
            Assert.Contains("Guid is not currently supported", ex.Message);

            cmd.Parameters.Clear();
            // Names are compared case-insensitively, so adding "SAME" after "Same" leaves one
            // parameter. Insert skips that check, which produces a real duplicate that conversion
            // then refuses.
            cmd.Parameters.AddWithValue("Same", 1);
            cmd.Parameters.AddWithValue("SAME", 2);
            Assert.Equal(1, cmd.Parameters.Count);
            cmd.Parameters.Insert(0, new IRDBParameter("same", 3));
            ex = Assert.Throws<Exception>(() => cmd.Parameters.getIRDBParameters());
            Assert.Contains("contained multiple times", ex.Message);
        }
    }
}
