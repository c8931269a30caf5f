/*
 * Unit tests for two helpers. One matches an argument array against a table of allowed type lists
 * and returns the index of the first list that fits. The other converts between bytes and integers
 * under endianness, sign and bit-offset flags.
 */
using System;
using System.Collections.Generic;
using torneTec.EIF.Tools;
using TorneTec.Hbc.Data;
using Xunit;
using BitHandler = torneTec.EIF.Tools.Dataaspect.BitHandler;

namespace Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// Order matters because the first matching index wins, and an empty argument array matches
        /// the empty set.
        /// </summary>
        private static readonly Type[][] Sets =
        {
            new Type[] { typeof(Container), typeof(Container) },
            new Type[] { typeof(UInt64), typeof(IObjectBase) },
            new Type[] { typeof(IEnumerable<IObjectBase>) },
            new Type[] { },
        };

        [Fact]
        public void CheckArgumentSchemaFindsTheFirstSetMatchingInNumberAndType()
        {
            Assert.Equal(0, ArgumentParser.CheckArgumentSchema(new object[] { new Container(), new Container() }, Sets));
            Assert.Equal(1, ArgumentParser.CheckArgumentSchema(new object[] { 5UL, new ObjectBase() }, Sets));
            // A List fits the IEnumerable set, so types match by assignability.
            Assert.Equal(2, ArgumentParser.CheckArgumentSchema(new object[] { new List<IObjectBase>() }, Sets));
            Assert.Equal(3, ArgumentParser.CheckArgumentSchema(new object[0], Sets));
            // An int is not taken as UInt64, one Container fits no set by count, and nulls match
            // nothing.
            Assert.Equal(-1, ArgumentParser.CheckArgumentSchema(new object[] { 5, new ObjectBase() }, Sets));
            Assert.Equal(-1, ArgumentParser.CheckArgumentSchema(new object[] { new Container() }, Sets));
            Assert.Equal(-1, ArgumentParser.CheckArgumentSchema(new object[] { null, null }, Sets));
        }

        [Fact]
        public void BitHandlerConvertsByEndiannessSignAndOffsets()
        {
            BitHandler.Flags Little = BitHandler.Flags.endian_little | BitHandler.Flags.sign_unsigned;
            BitHandler.Flags Big = BitHandler.Flags.endian_big | BitHandler.Flags.sign_unsigned;
            Byte[] Data = { 0x34, 0x12, 0x78, 0x56 };
            // Bytes 0x12 and 0x78 read little-endian give 0x7812 and big-endian give 0x1278.
            Assert.Equal(0x7812UL, BitHandler.ConvertValueU(Data, 1, 0, 16, Little));
            Assert.Equal(0x1278UL, BitHandler.ConvertValueU(Data, 1, 0, 16, Big));
            // 0x1234 shifted right 4 bits and cut to 8 bits gives 0x23.
            Assert.Equal(0x23UL, BitHandler.ConvertValueU(Data, 0, 4, 8, Little));
            // 0xFFFE sign-extends to -2, while 0x7F keeps its top bit clear.
            Assert.Equal(-2L, BitHandler.ConvertValueS(new Byte[] { 0xFE, 0xFF }, 0, 0, 16, BitHandler.Flags.endian_little | BitHandler.Flags.sign_signed));
            Assert.Equal(0x7FL, BitHandler.ConvertValueS(new Byte[] { 0x7F }, 0, 0, 8, BitHandler.Flags.endian_little | BitHandler.Flags.sign_signed));
            // 0x11223344 shifted 8 bits and cut to 16 bits gives 0x2233, with its bytes ordered by
            // endianness.
            Assert.Equal(new Byte[] { 0x33, 0x22 }, BitHandler.ConvertValueU(0x11223344UL, 0, 8, 16, Little));
            Assert.Equal(new Byte[] { 0x22, 0x33 }, BitHandler.ConvertValueU(0x11223344UL, 0, 8, 16, Big));
            Assert.Equal(new Byte[] { 0x33 }, BitHandler.ConvertValueU(0x11223344UL, 1, 0, 8, Little));
        }
    }
}
