using System;

public partial class NumericOps
{
    private abstract class StackValue
    {
        /// <summary>
        /// The base class never reads this flag word itself; it is only stored and returned, and
        /// each Copy override carries it to the new instance.
        /// </summary>
        private int depth;

        // The operations store their flags here; bit 16 asks for the unsigned form.
        public void SetDepth(int value)
        {
            depth = value;
        }

        public int GetDepth()
        {
            return depth;
        }

        public abstract object GetValue();

        public abstract void SetValue(object value);

        public abstract StackValue Copy();

        /// <summary>
        /// Gives the runtime type of the boxed value, so an Int32Value reports int.
        /// </summary>
        public virtual Type GetValueType()
        {
            return GetValue().GetType();
        }

        /// <summary>
        /// Convert.ToInt64 rounds a fractional value to the nearest even integer (2.5 becomes 2,
        /// 3.5 becomes 4) and throws OverflowException for NaN or for values outside the long
        /// range.
        /// </summary>
        public virtual long GetInt64()
        {
            return Convert.ToInt64(GetValue());
        }

        /// <summary>
        /// In an unchecked context this reinterprets the bits, so -1 reads as ulong.MaxValue.
        /// </summary>
        public virtual ulong GetUInt64()
        {
            return (ulong)GetInt64();
        }

        public virtual int AsInt32()
        {
            return (int)GetInt64();
        }

        public virtual uint AsUInt32()
        {
            return (uint)GetInt64();
        }

        /// <summary>
        /// The narrowing views keep only the low bits, so 0x1FFFF reads as short -1, ushort 0xFFFF
        /// and byte 0xFF.
        /// </summary>
        public virtual short AsInt16()
        {
            return (short)GetInt64();
        }

        public virtual ushort AsUInt16()
        {
            return (ushort)GetInt64();
        }

        public virtual sbyte AsSByte()
        {
            return (sbyte)GetInt64();
        }

        public virtual byte AsByte()
        {
            return (byte)GetInt64();
        }

        public virtual char AsChar()
        {
            return (char)GetInt64();
        }

        public virtual double GetDouble()
        {
            return Convert.ToDouble(GetValue());
        }

        /// <summary>
        /// The value passes through double first, so any precision beyond float is lost in the
        /// final cast.
        /// </summary>
        public virtual float GetSingle()
        {
            return (float)GetDouble();
        }

        /// <summary>
        /// In a 32-bit process, new IntPtr(long) throws OverflowException when the value is outside
        /// the int range, and UIntPtr does the same for values above uint.MaxValue.
        /// </summary>
        public virtual IntPtr AsIntPtr()
        {
            return new IntPtr(GetInt64());
        }

        public virtual UIntPtr ToUIntPtr()
        {
            return new UIntPtr(GetUInt64());
        }
    }

    /// <summary>
    /// Adds no members, so a FieldAccessor has exactly the StackValue contract.
    /// </summary>
    private abstract class FieldAccessor : StackValue
    {
    }

    private abstract class MemberAccessor : StackValue
    {
    }

    private sealed class Int32Value : FieldAccessor
    {
        private int intValue;

        public Int32Value(int value)
        {
            intValue = value;
        }

        public override object GetValue()
        {
            return intValue;
        }

        /// <summary>
        /// Convert.ToInt32 rounds to even and throws OverflowException for values outside the int
        /// range.
        /// </summary>
        public override void SetValue(object value)
        {
            intValue = Convert.ToInt32(value);
        }

        /// <summary>
        /// Without SetDepth the copy would start with flags 0 and lose, for example, the unsigned
        /// request.
        /// </summary>
        public override StackValue Copy()
        {
            Int32Value copy = new Int32Value(intValue);
            copy.SetDepth(GetDepth());
            return copy;
        }
    }

    private sealed partial class Int64Value
    {
        private long longValue;
    }

    private sealed partial class PairValue
    {
        /// <summary>
        /// Keeps references rather than copies, so a later write through the pair reaches the same
        /// objects the caller holds.
        /// </summary>
        public PairValue(StackValue source, StackValue target)
        {
            this.source = source;
            this.target = target;
        }
    }

    private sealed partial class BinaryOps
    {
        public BinaryOps(double value)
        {
            doubleValue = value;
        }

        public override object GetValue()
        {
            return doubleValue;
        }

        public override void SetValue(object value)
        {
            // A long above 2^53 can lose low bits when it is converted to double.
            doubleValue = Convert.ToDouble(value);
        }

        public override StackValue Copy()
        {
            BinaryOps copy = new BinaryOps(doubleValue);
            copy.SetDepth(GetDepth());
            return copy;
        }
    }
}
