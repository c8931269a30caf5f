/*
 * Gets the IsDeleted accessor, preferring one stored in Handle under that name and otherwise
 * asking the data aspect for it.
 */
using TorneTec.Hbc.Data;

namespace torneTec.EIF.Tools.Base
{
    public class Tool
    {
        public readonly IDataAccessor<bool> iDatIsDeleted;

        public Tool(Container Handle, Container Flags)
        {
            Access Access = Handle.Get<Access>();
            this.iDatIsDeleted = Handle.Get<IDataAccessor<bool>>("IsDeleted") ?? Access.DataAspect.GetDataAccessor<bool>("IsDeleted");
        }
    }
}
