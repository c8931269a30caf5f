// Stand-in for the rest of the EIF firmware tool around this plug-in, for a tiny made-up 16-bit CPU: one memory
// segment holding the image, the addressable sections (one per entry), the prepare and SW-module actions that
// set up the emulated registers, the opcode data handler, the modification generator and the free code areas
// (the runs of 0xFF bytes), all handed to the plug-in in one Handle. Not the real host; enough to run the plug-in.
using System;
using System.Collections.Generic;
using TorneTec.Hbc.Data;

namespace TinyCpuHost
{
    public class Host
    {
        public readonly Container Handle = new Container();
        public readonly Container Flags = new Container();
        public readonly Access Access = new Access();
        public readonly Relation Opcodes = new Relation();
        public readonly UInt64 LoadAddress;
        public readonly List<Byte> Content;

        public Host(UInt64 LoadAddress, IEnumerable<Byte> Image, IEnumerable<UInt64> Entries)
        {
            this.LoadAddress = LoadAddress;
            this.Content = new List<Byte>(Image);

            Relation Memory = new Relation();
            Memory.Add(new ObjectBase { Attributes = { ["Address"] = LoadAddress, ["AddressEnd"] = LoadAddress + (UInt64)this.Content.Count - 1, ["Content"] = this.Content } }, null);
            Relation Addressable = new Relation();
            foreach (UInt64 Entry in Entries)
            {
                Addressable.Add(new ObjectBase { Attributes = { ["Address"] = Entry } }, null);
            }
            Relation Prepare = new Relation();
            Prepare.Add(new ObjectBase { Attributes = { ["Action"] = "R(0) = 0; R(1) = 0; R(2) = 0; R(3) = 0; Z = 0; PC = 0" } }, null);
            Relation SWModuleActions = new Relation();
            SWModuleActions.Add(new ObjectBase { Attributes = { ["Name"] = "SystemInitialization", ["Action"] = "SP = 0x2000" } }, null);

            this.Handle.Add(null, typeof(Access), this.Access);
            this.Handle.Add("torneTec_EIF_Memory", typeof(IRelationAccessor), Memory);
            this.Handle.Add("torneTec_EIF_Addressable", typeof(IRelationAccessor), Addressable);
            this.Handle.Add("torneTec_EIF_Opcode", typeof(IRelationAccessor), this.Opcodes);
            this.Handle.Add("torneTec_EIF_Opcode_Action_Prepare", typeof(IRelationAccessor), Prepare);
            this.Handle.Add("torneTec_EIF_Datahandler_SWModule_Actions", typeof(IRelationAccessor), SWModuleActions);
            this.Handle.Add("torneTec_EIF_Datahandler_Opcode_Modification", typeof(IGenerator<IObjectBase>), new ModificationGenerator());
            this.Handle.Add("FreeCodeAreas", typeof(Func<IEnumerable<KeyValuePair<UInt64, UInt64>>>), (Func<IEnumerable<KeyValuePair<UInt64, UInt64>>>)this.FreeCodeAreas);
            this.Access.DataAspect.RegisterGenerator<IObjectBase>("torneTec_EIF_Datahandler_Opcode", new OpcodeGenerator(this));
        }

        /// <summary>
        /// Base address and length of each run of 0xFF bytes in memory.
        /// </summary>
        public IEnumerable<KeyValuePair<UInt64, UInt64>> FreeCodeAreas()
        {
            List<KeyValuePair<UInt64, UInt64>> Areas = new List<KeyValuePair<UInt64, UInt64>>();
            for (Int32 Start = 0; Start < this.Content.Count; Start++)
            {
                Int32 End = Start;
                while (End < this.Content.Count && 0xFF == this.Content[End])
                {
                    End++;
                }
                if (End > Start)
                {
                    Areas.Add(new KeyValuePair<UInt64, UInt64>(this.LoadAddress + (UInt64)Start, (UInt64)(End - Start)));
                    Start = End;
                }
            }
            return Areas;
        }

        internal bool Holds(UInt64 Address, Int32 Length)
        {
            return this.LoadAddress <= Address && Address + (UInt64)Length <= this.LoadAddress + (UInt64)this.Content.Count;
        }
    }
}
