using System;
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Datamanager.Function
{
    public static class Segmentable
    {
        /// <summary>
        /// True, with the byte offset of the address in the node, when the node's range holds the address.
        /// </summary>
        public static bool GetOffset(IObjectBase Node, IDataAccessor<UInt64> iDatAddress, IDataAccessor<UInt64> iDatAddressEnd, UInt64 Address, out UInt64 Offset)
        {
            UInt64 Start = iDatAddress.GetValue(Node);
            Offset = Address - Start;
            return Start <= Address && Address <= iDatAddressEnd.GetValue(Node);
        }
    }
}
