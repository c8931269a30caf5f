/*
 * Serves the "mem" read and write functions, keeping written values in a mirror keyed by byte
 * address and falling back to a segmentable memory relation for reads the mirror cannot answer. A
 * write stores one MemoryContent under every byte address it spans. A read first collects those
 * contents and stitches their bits together. Only when that gives no valid value does it point the
 * lazily built relation accessor at the address and decode bytes from that relation's single top
 * node. Sizes are in bits, addresses count bytes, and decoding is little-endian and unsigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.EIF.Tools;

namespace torneTec.EIF.Action
{
    public class FunctionProcessorMemory<T> : FunctionProcessorBase where T : ValueType
    {
        Container Handle;
        Container Flags;
        IRelationAccessor iRelMemoryProvider;
        IRelationAccessor iRelSegmentableMemoryProvider;
        IDataAccessor<IList<Byte>> iDatContent;
        IDataAccessor<UInt64> iDatAddress;
        IDataAccessor<UInt64> iDatAddressEnd;
        /// <summary>
        /// Address the segmentable relation accessor asks for through its address callback; it must
        /// be set before TopNodes is read.
        /// </summary>
        UInt64 ReadAddress;

        torneTec.EIF.Tools.Dataaspect.BitHandler.Flags BitHandlerFlags;

        /// <summary>
        /// One written value with the byte address and bit size it was written with; every mirror
        /// entry it spans shares this same instance.
        /// </summary>
        private class MemoryContent
        {
            public readonly UInt64 Address;
            public readonly UInt64 Size;

            public ValueType Value;

            public MemoryContent(UInt64 Address, UInt64 Size, ValueType Value)
            {
                this.Address = Address;
                this.Size = Size;
                this.Value = Value;
            }
        }
        /// <summary>
        /// Returns the distinct contents covering ceil(Size/8) bytes from Address, in address
        /// order. It returns an empty list if any byte is unmapped or if a second or later content
        /// is not valid; the first content's validity is left to the caller. Contains compares by
        /// reference, so a content spanning several bytes is added once. E.g. Size 12 from 0x10
        /// checks 0x10 and 0x11.
        /// </summary>
        private List<MemoryContent> GetMemoryContent(UInt64 Address, UInt64 Size)
        {
            List<MemoryContent> MemoryContentList = new List<MemoryContent>();

            UInt64 cnt = (Size + 8 - 1) / 8;
            for (UInt64 i = Address + cnt; Address < i; Address++)
            {
                if (!MemoryMirror.ContainsKey(Address))
                {
                    return new List<MemoryContent>();
                }
                if (0 < MemoryContentList.Count)
                {
                    if (!MemoryContentList.Contains(MemoryMirror[Address]))
                    {
                        if (!MemoryMirror[Address].Value.ValueValid)
                        {
                            return new List<MemoryContent>();
                        }
                        MemoryContentList.Add(MemoryMirror[Address]);
                    }
                }
                else
                {
                    MemoryContentList.Add(MemoryMirror[Address]);
                }
            }
            return MemoryContentList;
        }

        /// <summary>
        /// Maps ceil(Size/8) byte addresses to one shared content, replacing earlier entries. Bytes
        /// of an older, wider write outside the new range keep pointing to the older content: 16
        /// bits at 0x10, then 8 bits at 0x11, leaves 0x10 on the first write and 0x11 on the
        /// second.
        /// </summary>
        private void WriteMemoryLocal(UInt64 Address, UInt64 Size, ValueType Value)
        {
            UInt64 cnt = (Size + 8 - 1) / 8;

            MemoryContent Content = new MemoryContent(Address, Size, Value);
            for (UInt64 i = Address; i < Address + cnt; i++)
            {
                if (MemoryMirror.ContainsKey(i))
                {
                    MemoryMirror[i] = Content;
                }
                else
                {
                    MemoryMirror.Add(i, Content);
                }
            }
        }

        /// <summary>
        /// Rebuilds Size bits at Address from the mirror, or returns Invalid when any covering byte
        /// is unmapped or any part is invalid; the result takes the type of the first content
        /// found.
        /// </summary>
        private ValueType ReadMemoryLocal(UInt64 Address, UInt64 Size)
        {
            List<MemoryContent> MemoryContentList = GetMemoryContent(Address, Size);
            if (0 == MemoryContentList.Count)
            {
                return ValueType.Invalid;
            }
            if (1 == MemoryContentList.Count)
            {
                if (!MemoryContentList[0].Value)
                {
                    return ValueType.Invalid;
                }
                if (MemoryContentList[0].Address == Address && MemoryContentList[0].Size == Size)
                {
                    return MemoryContentList[0].Value;
                }
                // A content is only mapped from its own start address upward, so this byte offset
                // is never negative. E.g. a 32-bit content at 0x10 read at 0x12 with Size 8 drops
                // 16 bits and takes 8.
                UInt32 Offset = (UInt32)(Address - MemoryContentList[0].Address);

                var Content = torneTec.EIF.Tools.Dataaspect.BitHandler.ConvertValueU((UInt64)(MemoryContentList[0].Value), 0, Offset * 8, (UInt32)Size, BitHandlerFlags);
                var ConvertedContent = torneTec.EIF.Tools.Dataaspect.BitHandler.ConvertValueU(Content, 0, 0, (UInt32)Size, BitHandlerFlags);
                return MemoryContentList[0].Value.New(ConvertedContent, true, false);
            }
            // With several contents, their bits are spliced into one little-endian byte list in
            // the order they were found.
            List<Byte> value = new List<Byte>();
            foreach (MemoryContent MemoryContent in MemoryContentList)
            {
                if (!MemoryContent.Value)
                {
                    return ValueType.Invalid;
                }
                // The content starts at or before the requested address: skip its bytes before
                // Address and take at most the bits it has left.
                if (MemoryContent.Address <= Address)
                {
                    UInt64 cnt = (Address - MemoryContent.Address);
                    UInt32 drop = (UInt32)cnt * 8;
                    UInt32 take = (UInt32)Size;
                    if (MemoryContent.Size < drop + take)
                    {
                        take = (UInt32)MemoryContent.Size - drop;
                    }
                    var inst = torneTec.EIF.Tools.Dataaspect.BitHandler.ConvertValueU((UInt64)(MemoryContent.Value), 0, drop, take, BitHandlerFlags);
                    // Appends only the bytes beyond those already gathered, so earlier bytes win.
                    value = Enumerable.ToList(Enumerable.Concat(value, Enumerable.Skip(inst, value.Count)));
                }
                else
                {
                    // The content starts cnt bytes later: keep the first cnt gathered bytes,
                    // insert its bits, then keep any gathered bytes past the fix bytes it covers;
                    // at least cnt bytes must already be gathered. E.g. 8 bits at 0x10 plus 16
                    // bits at 0x11, read as 24 bits at 0x10, gives one byte, then 1+2 bytes.
                    UInt64 cnt = (MemoryContent.Address - Address);
                    UInt32 drop = (UInt32)cnt * 8;
                    UInt32 take = (UInt32)Size - drop;
                    if (MemoryContent.Size < take)
                    {
                        take = (UInt32)MemoryContent.Size;
                    }
                    UInt32 fix = (take + 8 - 1) / 8;
                    var head = value.GetRange(0, (Int32)cnt);
                    var inst = torneTec.EIF.Tools.Dataaspect.BitHandler.ConvertValueU((UInt64)(MemoryContent.Value), 0, 0, take, BitHandlerFlags);
                    var tail = new List<Byte>();
                    if (value.Count > (Int32)(cnt + fix))
                    {
                        tail = value.GetRange((Int32)(cnt + fix), (Int32)(value.Count - (Int32)(cnt + fix)));
                    }
                    head = Enumerable.ToList(Enumerable.Concat(head, inst));
                    head = Enumerable.ToList(Enumerable.Concat(head, tail));
                    value = head;
                }
            }
            UInt64 converted = torneTec.EIF.Tools.Dataaspect.BitHandler.ConvertValueU(value, 0, 0, (UInt32)Size, BitHandlerFlags);
            return MemoryContentList[0].Value.New(converted, true, false);
        }
        
        /// <summary>
        /// Keyed by byte address; several keys can share one MemoryContent.
        /// </summary>
        Dictionary<UInt64, MemoryContent> MemoryMirror = new Dictionary<UInt64, MemoryContent>();

        /// <summary>
        /// Handle may supply Address, AddressEnd and Content accessors; otherwise the data aspect's
        /// accessors of those names are used.
        /// </summary>
        public FunctionProcessorMemory(Container Handle, Container Flags)
        {
            this.Handle = Handle.Clone();
            this.Flags = Flags.Clone();

            Access access = Handle.Get<Access>();
            this.iDatAddress = Handle.Get<IDataAccessor<UInt64>>("Address") ?? access.DataAspect.GetDataAccessor<UInt64>("Address");
            this.iDatAddressEnd = Handle.Get<IDataAccessor<UInt64>>("AddressEnd") ?? access.DataAspect.GetDataAccessor<UInt64>("AddressEnd");
            this.iDatContent = Handle.Get<IDataAccessor<IList<Byte>>>("Content") ?? access.DataAspect.GetDataAccessor<IList<Byte>>("Content");
            this.iRelMemoryProvider = Handle.Get<IRelationAccessor>("torneTec_EIF_Memory");
            this.BitHandlerFlags = torneTec.EIF.Tools.Dataaspect.BitHandler.Flags.endian_little | torneTec.EIF.Tools.Dataaspect.BitHandler.Flags.sign_unsigned;

            // Registration runs last, after the accessors and flags are set.
            this.RegisterFunctions();
        }

        protected void RegisterFunctions()
        {
            this.RegisterReadFunction("mem", this.GetMemoryContent);
            this.RegisterWriteFunction("mem", this.SetMemoryContent);
        }

        /// <summary>
        /// Reads Size bits at Address, answered from the mirror when it gives a valid value and
        /// otherwise from the memory relation. Bad parameters and lookup failures yield Invalid but
        /// still return true.
        /// </summary>
        private bool GetMemoryContent(IFunctionProcessor iFunctionProcessor, IList<ValueType> Parameter, out ValueType Value, Container Flags)
        {
            if (Parameter.Count != 2 || !CheckParams(Parameter))
            {
                Value = ValueType.Invalid;
                return true;
            }

            UInt64 Address = (UInt64)Parameter[0];
            UInt64 Size = (UInt64)Parameter[1];
            UInt64 Offset = 0;

            Value = ReadMemoryLocal(Address, Size);
            if ((bool)Value)
            {
                return true;
            }

            // The accessor built below reads this field through its callback, so one accessor
            // serves every later address.
            this.ReadAddress = Address;
            // Built on the first fallback read only, wrapping the handle's "torneTec_EIF_Memory"
            // relation under the segmentable name.
            if (this.iRelSegmentableMemoryProvider == null)
            {
                Container Arguments = this.Handle.Clone();
                Access access = Arguments.Get<Access>();
                Arguments.Add("torneTec_EIF_Segmentable", typeof(IRelationAccessor), this.iRelMemoryProvider);
                this.iRelSegmentableMemoryProvider = access.DataAspect.GetRelationAccessor("torneTec_EIF_Segmentable", Arguments, () => this.ReadAddress, () => true, this.Flags);
            }

            // Exactly one node must cover the address; none or several gives Invalid.
            var TopNodes = this.iRelSegmentableMemoryProvider.TopNodes;
            if (1 != TopNodes.Count())
            {
                Value = ValueType.Invalid;
                return true;
            }

            IObjectBase Node = TopNodes.First();

            IList<Byte> Data = this.iDatContent.GetValue(Node);

            if (!torneTec.EIF.Datamanager.Function.Segmentable.GetOffset(Node, this.iDatAddress, this.iDatAddressEnd, Address, out Offset))
            {
                Value = ValueType.Invalid;
                return true;
            }

            // GetOffset gives Address's position within the node's content; Size bits from there
            // are decoded and wrapped as type T.
            UInt64 read = torneTec.EIF.Tools.Dataaspect.BitHandler.ConvertValueU(Data, (UInt32)Offset, 0, (UInt32)Size, this.BitHandlerFlags);
            Value = ValueType.New<T>(read, true, false);
            return true;
        }

        /// <summary>
        /// Stores Value only in the local mirror, so a later overlapping "mem" read is answered
        /// without the memory relation; invalid parameters store nothing.
        /// </summary>
        private bool SetMemoryContent(IFunctionProcessor iFunctionProcessor, IList<ValueType> Parameter, ValueType Value, Container Flags)
        {
            if (Parameter.Count != 2 || !CheckParams(Parameter))
            {
                Value = ValueType.Invalid;
                return true;
            }

            UInt64 Address = (UInt64)Parameter[0];
            UInt64 Size = (UInt64)Parameter[1];

            this.WriteMemoryLocal(Address, Size, Value);
            return true;
        }
    }
}
