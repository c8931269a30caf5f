/*
 * Carries a raw 64-bit value with flags for validity and signedness between action nodes and
 * function processors. Subclasses override New so that results keep the type of their operand,
 * while New<T> creates a given type by reflection. Equality compares value and validity but not
 * signedness.
 */
using System;

namespace torneTec.EIF.Action
{
    public class ValueType
    {
        public static readonly ValueType Invalid = new ValueType(0, false, false);

        private readonly UInt64 Value;
        public readonly bool ValueValid;
        public readonly bool Signed;

        public ValueType(UInt64 Value, bool Valid, bool Signed)
        {
            this.Value = Value;
            this.ValueValid = Valid;
            this.Signed = Signed;
        }

        public static ValueType New<T>(UInt64 Value, bool Valid, bool Signed) where T : ValueType
        {
            // T needs a public constructor taking (UInt64, bool, bool); otherwise Activator throws
            // a MissingMethodException.
            return (ValueType)Activator.CreateInstance(typeof(T), Value, Valid, Signed);
        }

        public virtual ValueType New(UInt64 Value, bool Valid, bool Signed)
        {
            return new ValueType(Value, Valid, Signed);
        }

        public static explicit operator UInt64(ValueType Value)
        {
            // Returns the stored bits whether or not the value is valid.
            return Value.Value;
        }

        public static explicit operator bool(ValueType Value)
        {
            return Value.ValueValid;
        }

        public static bool operator !(ValueType Value)
        {
            return !Value.ValueValid;
        }

        public static bool operator ==(ValueType Left, ValueType Right)
        {
            // Two nulls compare equal, and a null never equals a non-null value.
            return Left?.Value == Right?.Value && Left?.ValueValid == Right?.ValueValid;
        }

        public static bool operator !=(ValueType Left, ValueType Right)
        {
            return !(Left == Right);
        }

        public override bool Equals(object Other)
        {
            return this == (Other as ValueType);
        }

        public override int GetHashCode()
        {
            // The hash uses only Value, so any two equal values share a hash.
            return this.Value.GetHashCode();
        }
    }

    public class ValueTypeUInt64 : ValueType
    {
        /// <summary>
        /// Takes the bits of a signed number as they are: -1 becomes 0xFFFFFFFFFFFFFFFF, valid and
        /// unsigned.
        /// </summary>
        public ValueTypeUInt64(Int64 Value) : base((UInt64)Value, true, false)
        {
        }

        public ValueTypeUInt64(UInt64 Value, bool Valid, bool Signed) : base(Value, Valid, Signed)
        {
        }

        public override ValueType New(UInt64 Value, bool Valid, bool Signed)
        {
            return new ValueTypeUInt64(Value, Valid, Signed);
        }
    }
}
