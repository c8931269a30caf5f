using TorneTec.Hbc.Data;

namespace torneTec.EIF.Action
{
    /// <summary>
    /// A parsed action text, or a part of one, evaluated through a function processor.
    /// </summary>
    public abstract class ActionBase<T> where T : ValueType
    {
        internal string Text = "";

        public abstract ValueType GetValue(IFunctionProcessor iFunctionProcessor, Container Flags);

        public virtual bool SetValue(IFunctionProcessor iFunctionProcessor, ValueType Value, Container Flags)
        {
            return false;
        }

        public string ToString(string Format)
        {
            return this.Text;
        }

        public override string ToString()
        {
            return this.Text;
        }
    }
}
