/*
 * Wraps 64-bit integers and doubles as stack values with narrowing conversions, plus static
 * operations that each build a new value rather than changing their operands. The integer
 * operations write result flags onto the new value through SetDepth, and several read bit 16 of an
 * operand's GetDepth() to switch to unsigned handling. ArgumentBinder pins objects so their
 * addresses can be handed out until it is disposed. PairValue reads from one value and, on each
 * write, copies the stored result into a second value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

public partial class NumericOps
{
    private sealed partial class Int64Value : FieldAccessor
    {
        /// <summary>
        /// Returns a new Int32Value holding only the flags: 1 when equal, 64 when left is below
        /// right, 0 otherwise. For example, left = -1 and right = 1 gives 64 when compared as
        /// signed, but 0 as unsigned, because -1 becomes 0xFFFFFFFFFFFFFFFF.
        /// </summary>
        public static StackValue CompareValues(StackValue left, StackValue right)
        {
            int flags = 0;
            // Only the right operand's bit 16 decides whether the comparison is unsigned; the left
            // operand's depth is ignored.
            if ((right.GetDepth() & 16) != 0)
            {
                ulong leftValue = left.GetUInt64();
                ulong rightValue = right.GetUInt64();
                if (leftValue == rightValue)
                {
                    flags |= 1;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 64;
                }
            }
            else
            {
                long leftValue = left.GetInt64();
                long rightValue = right.GetInt64();
                if (leftValue == rightValue)
                {
                    flags |= 1;
                }
                else if (leftValue < rightValue)
                {
                    flags |= 64;
                }
            }
            return new Int32Value(flags);
        }

        public override UIntPtr ToUIntPtr()
        {
            ulong value;
            // On a 4-byte platform only the low 32 bits are kept, so -1 becomes 0xFFFFFFFF rather
            // than failing.
            if (UIntPtr.Size != 4)
            {
                value = (ulong)longValue;
            }
            else
            {
                value = (uint)longValue;
            }
            return new UIntPtr(value);
        }

        public override StackValue Copy()
        {
            Int64Value copy = new Int64Value(longValue);
            // Passes this value's depth to the copy through SetDepth, the same call the operations
            // use to store their flags.
            copy.SetDepth(GetDepth());
            return copy;
        }

        public override uint AsUInt32()
        {
            return (uint)longValue;
        }

        public override short AsInt16()
        {
            return (short)longValue;
        }

        public static StackValue ShiftRight(StackValue value, StackValue count)
        {
            // Masking to 63 keeps the shift in range, so a count of 64 shifts by 0 and a count of
            // 65 shifts by 1.
            int shift = count.AsInt32() & 63;
            // With bit 16 set the shift is logical and fills with zeros; otherwise it is
            // arithmetic. For example, -8 >> 1 gives -4 when signed but 0x7FFFFFFFFFFFFFFC when
            // unsigned.
            if ((count.GetDepth() & 16) != 0)
            {
                return new Int64Value((long)(value.GetUInt64() >> shift));
            }
            return new Int64Value(value.GetInt64() >> shift);
        }

        public override sbyte AsSByte()
        {
            return (sbyte)longValue;
        }

        public static StackValue CombineBits(StackValue first, StackValue second)
        {
            ulong left = first.GetUInt64();
            ulong right = second.GetUInt64();
            // The sum wraps modulo 2^64. 0x7FFFFFFFFFFFFFFF + 1 sets only flag 8, while
            // 0xFFFFFFFFFFFFFFFF + 1 gives 0 and sets only flag 32.
            ulong sum = left + right;
            Int64Value result = new Int64Value((long)sum);
            int flags = 0;
            // Flag 8 is set when both operands differ in sign from the sum at the top bit, and
            // flag 32 uses the usual carry-out formula. Both test a single bit, so they stay
            // independent of each other.
            if (((left ^ sum) & (right ^ sum) & 0x8000000000000000UL) != 0)
            {
                flags |= 8;
            }
            if (((left ^ ((left ^ right) & (right ^ sum))) & 0x8000000000000000UL) != 0)
            {
                flags |= 32;
            }
            result.SetDepth(flags);
            return result;
        }

        public override byte AsByte()
        {
            return (byte)longValue;
        }

        public override ulong GetUInt64()
        {
            return (ulong)longValue;
        }

        public override int AsInt32()
        {
            return (int)longValue;
        }

        public static StackValue NorBits(StackValue first, StackValue second)
        {
            // The result is the complement of first AND second, so it is zero, and sets flag 1,
            // only when both operands are all ones. Flag 64 reflects the top bit of a nonzero
            // result.
            ulong value = ~first.GetUInt64() | ~second.GetUInt64();
            Int64Value result = new Int64Value((long)value);
            int flags = 0;
            if (value == 0)
            {
                flags |= 1;
            }
            else if ((value >> 63) != 0)
            {
                flags |= 64;
            }
            result.SetDepth(flags);
            return result;
        }

        public static StackValue AndNotBits(StackValue first, StackValue second)
        {
            // The result is the complement of first OR second, so it is zero whenever either
            // operand has any bit set. The flags follow the same zero and top-bit rules as
            // NorBits.
            ulong value = ~first.GetUInt64() & ~second.GetUInt64();
            Int64Value result = new Int64Value((long)value);
            int flags = 0;
            if (value == 0)
            {
                flags |= 1;
            }
            else if ((value >> 63) != 0)
            {
                flags |= 64;
            }
            result.SetDepth(flags);
            return result;
        }

        public override ushort AsUInt16()
        {
            return (ushort)longValue;
        }

        public override char AsChar()
        {
            return (char)longValue;
        }

        public static StackValue ShiftLeft(StackValue value, StackValue count)
        {
            int shift = count.AsInt32() & 63;
            // No unsigned branch is needed, because a left shift produces the same bits for signed
            // and unsigned values.
            return new Int64Value(value.GetInt64() << shift);
        }

        public static StackValue Remainder(StackValue dividend, StackValue divisor)
        {
            // Bit 16 on the divisor selects unsigned remainder. In both branches a zero divisor
            // throws DivideByZeroException instead of returning a value.
            if ((divisor.GetDepth() & 16) != 0)
            {
                ulong left = dividend.GetUInt64();
                ulong right = divisor.GetUInt64();
                return new Int64Value((long)(left % right));
            }
            long signedLeft = dividend.GetInt64();
            long signedRight = divisor.GetInt64();
            return new Int64Value(signedLeft % signedRight);
        }

        public override void SetValue(object value)
        {
            longValue = Convert.ToInt64(value);
        }

        public static StackValue MultiplyValues(StackValue first, StackValue second)
        {
            // The low 64 bits of the product are kept in the result. Flags 8 and 32 are first
            // derived from the same top-bit tests as CombineBits, applied to the product.
            ulong left = first.GetUInt64();
            ulong right = second.GetUInt64();
            ulong product = left * right;
            Int64Value result = new Int64Value((long)product);
            int flags = 0;
            if (((left ^ product) & (right ^ product) & 0x8000000000000000UL) != 0)
            {
                flags |= 8;
            }
            if (((left ^ ((left ^ right) & (right ^ product))) & 0x8000000000000000UL) != 0)
            {
                flags |= 32;
            }
            // For unsigned operands the upper 64 bits of the full 128-bit product are rebuilt from
            // 32-bit halves, and any nonzero upper part sets flag 32. For example, 2^32 * 2^32
            // gives middle = 0, cross = 0 and high = 1, so flag 32 is set even though the kept
            // result is 0.
            if ((second.GetDepth() & 16) != 0)
            {
                ulong leftLow = left & 0xFFFFFFFFUL;
                ulong leftHigh = left >> 32;
                ulong rightLow = right & 0xFFFFFFFFUL;
                ulong rightHigh = right >> 32;
                ulong middle = leftHigh * rightLow + ((leftLow * rightLow) >> 32);
                ulong cross = (middle & 0xFFFFFFFFUL) + leftLow * rightHigh;
                ulong high = (middle >> 32) + leftHigh * rightHigh + (cross >> 32);
                if (high != 0)
                {
                    flags |= 32;
                }
            }
            result.SetDepth(flags);
            return result;
        }

        public override IntPtr AsIntPtr()
        {
            long value;
            if (IntPtr.Size != 4)
            {
                value = longValue;
            }
            else
            {
                value = (int)longValue;
            }
            return new IntPtr(value);
        }

        public override object GetValue()
        {
            return longValue;
        }

        public override long GetInt64()
        {
            return longValue;
        }

        public override float GetSingle()
        {
            // The implicit long-to-float conversion rounds values beyond 2^24, so 16777217 comes
            // back as 16777216.
            return longValue;
        }

        public Int64Value(long value)
        {
            longValue = value;
        }
    }

    /// <summary>
    /// Each pinned handle is held until Dispose, so the addresses returned by PinObject stay fixed
    /// only until then.
    /// </summary>
    private sealed class ArgumentBinder : IDisposable
    {
        private List<GCHandle> handles = new List<GCHandle>();

        public void Dispose()
        {
            // Dispose clears the list after freeing every handle, so a second call finds nothing
            // and frees no handle twice.
            foreach (GCHandle handle in handles)
            {
                handle.Free();
            }
            handles.Clear();
        }

        public IntPtr PinObject(object target)
        {
            // GCHandle.Alloc with Pinned throws for objects that cannot be pinned, and then no
            // handle is recorded.
            GCHandle handle = GCHandle.Alloc(target, GCHandleType.Pinned);
            handles.Add(handle);
            return handle.AddrOfPinnedObject();
        }
    }

    private sealed partial class PairValue : MemberAccessor
    {
        private StackValue target;
        private StackValue source;

        public override object GetValue()
        {
            return source.GetValue();
        }

        public override StackValue Copy()
        {
            return new PairValue(source, target);
        }

        public override Type GetValueType()
        {
            return source.GetValueType();
        }

        /// <summary>
        /// The target receives source.GetValue() after the source has stored the value, so it gets
        /// whatever conversion the source applied rather than the raw argument.
        /// </summary>
        public override void SetValue(object value)
        {
            source.SetValue(value);
            target.SetValue(source.GetValue());
        }
    }

    private sealed partial class BinaryOps : FieldAccessor
    {
        private double doubleValue;

        public static StackValue Add(StackValue first, StackValue second)
        {
            double left = first.GetDouble();
            double right = second.GetDouble();
            return new BinaryOps(left + right);
        }

        public override UIntPtr ToUIntPtr()
        {
            ulong value;
            if (IntPtr.Size != 4)
            {
                value = (ulong)doubleValue;
            }
            else
            {
                value = (uint)doubleValue;
            }
            return new UIntPtr(value);
        }

        public override float GetSingle()
        {
            return (float)doubleValue;
        }

        public static StackValue FromNumber(StackValue value)
        {
            return new BinaryOps(value.GetDouble());
        }

        public override ushort AsUInt16()
        {
            return (ushort)doubleValue;
        }

        public override char AsChar()
        {
            return (char)doubleValue;
        }

        public override double GetDouble()
        {
            return doubleValue;
        }

        public static StackValue Multiply(StackValue first, StackValue second)
        {
            double left = first.GetDouble();
            double right = second.GetDouble();
            return new BinaryOps(left * right);
        }

        /// <summary>
        /// When either operand is NaN, neither equality nor less-than holds, so the result is 0,
        /// the same as when left is greater.
        /// </summary>
        public static StackValue CompareDoubles(StackValue first, StackValue second)
        {
            double left = first.GetDouble();
            double right = second.GetDouble();
            int flags = 0;
            if (left == right)
            {
                flags |= 1;
            }
            else if (left < right)
            {
                flags |= 64;
            }
            return new Int32Value(flags);
        }
    }
}
