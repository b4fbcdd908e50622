/*
 * xUnit tests nested inside NumericOps so they can reach its private nested types. Each Fact
 * builds operands, calls one group of static operations and checks the expected value or flag word
 * of the result. The Unsigned helper marks a right operand with flag 16, and each Fact runs the
 * same checks in both the signed and the unsigned form. The last Facts cover conversions and
 * copying, PairValue writes, and disposal of ArgumentBinder.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

public partial class NumericOps
{
    public class Tests
    {
        /// <summary>
        /// Builds a value whose flag word is exactly 16; the expectations below treat an operand
        /// built here as asking for the unsigned form.
        /// </summary>
        private static Int64Value Unsigned(long value)
        {
            Int64Value result = new Int64Value(value);
            result.SetDepth(16);
            return result;
        }

        [Fact]
        public void CompareValuesIsSignedUnlessBit16()
        {
            // The expected codes are 64 for less, 1 for equal and 0 otherwise; -1 read unsigned is
            // 2^64-1, which is not less than 1, so that case expects 0.
            Assert.Equal(64, CompareValues(new Int64Value(-1), new Int64Value(1)));
            Assert.Equal(0, CompareValues(new Int64Value(-1), Unsigned(1)));
            Assert.Equal(1, CompareValues(new Int64Value(7), Unsigned(7)));
        }

        /// <summary>
        /// The comparison result is itself a value holder, and its value is the flag code read here
        /// as an int.
        /// </summary>
        private static int CompareValues(StackValue left, StackValue right)
        {
            return Int64Value.CompareValues(left, right).AsInt32();
        }

        [Fact]
        public void ArithmeticGivesResults()
        {
            Assert.Equal(5L, Int64Value.CombineBits(new Int64Value(2), new Int64Value(3)).GetInt64());
            Assert.Equal(-6L, Int64Value.MultiplyValues(new Int64Value(-2), new Int64Value(3)).GetInt64());
            // In the signed form -7 % 3 is -1 because the remainder takes the sign of the
            // dividend; read unsigned, -7 is 2^64-7, and since 2^64 leaves remainder 1 when
            // divided by 3, that number divides exactly and gives 0.
            Assert.Equal(-1L, Int64Value.Remainder(new Int64Value(-7), new Int64Value(3)).GetInt64());
            Assert.Equal(0L, Int64Value.Remainder(new Int64Value(-7), Unsigned(3)).GetInt64());
            Assert.Throws<DivideByZeroException>(() => Int64Value.Remainder(new Int64Value(1), new Int64Value(0)));
            Assert.Throws<DivideByZeroException>(() => Int64Value.Remainder(new Int64Value(1), Unsigned(0)));
        }

        [Fact]
        public void AddAndMultiplyFlagsUseTopBit()
        {
            // MaxValue+1 crosses into negative and expects 8. MinValue+MinValue wraps to 0 and
            // expects 40, which is 8+32. 0x7FFFFFFF+1 and 4294967295+1 stay positive and leave bit
            // 63 unchanged, so they expect 0.
            Assert.Equal(8, AddFlags(long.MaxValue, 1));
            Assert.Equal(40, AddFlags(long.MinValue, long.MinValue));
            Assert.Equal(0, AddFlags(0x7FFFFFFF, 1));
            Assert.Equal(0, AddFlags(0xFFFFFFFF, 1));
            // 2^32 times 2^32 is 2^64, which does not fit in 64 bits even unsigned, so the test
            // expects flag 32.
            Assert.Equal(32, Int64Value.MultiplyValues(new Int64Value(1L << 32), Unsigned(1L << 32)).GetDepth());
        }

        private static int AddFlags(long left, long right)
        {
            return Int64Value.CombineBits(new Int64Value(left), new Int64Value(right)).GetDepth();
        }

        [Fact]
        public void BitOperationsAndShifts()
        {
            // The expected flags follow the result compared with zero: 0 gives 1, and the negative
            // ~3 gives 64.
            StackValue nor = Int64Value.NorBits(new Int64Value(-1), new Int64Value(-1));
            Assert.Equal(0L, nor.GetInt64());
            Assert.Equal(1, nor.GetDepth());
            StackValue andNot = Int64Value.AndNotBits(new Int64Value(1), new Int64Value(2));
            // ~3 equals ~1 & ~2, the complement of each operand combined.
            Assert.Equal(~3L, andNot.GetInt64());
            Assert.Equal(64, andNot.GetDepth());
            // A shift count of 67 wraps to 67 & 63 = 3, so 1 becomes 8.
            Assert.Equal(8L, Int64Value.ShiftLeft(new Int64Value(1), new Int64Value(67)).GetInt64());
            Assert.Equal(-4L, Int64Value.ShiftRight(new Int64Value(-8), new Int64Value(1)).GetInt64());
            // A logical shift of -8 (…FFF8) by one clears the top bit and gives 0x7FFF…FFFC, which
            // is MaxValue-3.
            Assert.Equal(long.MaxValue - 3, Int64Value.ShiftRight(new Int64Value(-8), Unsigned(1)).GetInt64());
        }

        [Fact]
        public void DoubleArithmeticAndCompare()
        {
            Assert.Equal(4.0, BinaryOps.Add(new BinaryOps(1.5), new BinaryOps(2.5)).GetDouble());
            Assert.Equal(3.75, BinaryOps.Multiply(new BinaryOps(1.5), new BinaryOps(2.5)).GetDouble());
            Assert.Equal(7.0, BinaryOps.FromNumber(new Int64Value(7)).GetDouble());
            // The right operand is an Int32Value, so the compare mixes holder types.
            Assert.Equal(64, BinaryOps.CompareDoubles(new BinaryOps(1), new Int32Value(2)).AsInt32());
            Assert.Equal(1, BinaryOps.CompareDoubles(new BinaryOps(2), new BinaryOps(2)).AsInt32());
            // NaN is unordered, so it is neither less than nor equal to 2 and expects 0.
            Assert.Equal(0, BinaryOps.CompareDoubles(new BinaryOps(double.NaN), new BinaryOps(2)).AsInt32());
        }

        [Fact]
        public void ConversionsAndStorage()
        {
            Int64Value value = new Int64Value(0);
            value.SetValue(2.5);
            Assert.Equal(2L, value.GetValue());
            // 0x1FFFF is 131071; the narrow views below keep its low bits.
            value.SetValue(0x1FFFF);
            Assert.Equal((ushort)0xFFFF, value.AsUInt16());
            Assert.Equal((short)-1, value.AsInt16());
            Assert.Equal((byte)0xFF, value.AsByte());
            Assert.Equal(131071.0, value.GetDouble());
            Assert.Equal(new IntPtr(0x1FFFF), value.AsIntPtr());
            // The copy keeps flag 16, and -1 read unsigned is ulong.MaxValue.
            StackValue copy = Unsigned(-1).Copy();
            Assert.Equal(16, copy.GetDepth());
            Assert.Equal(ulong.MaxValue, copy.GetUInt64());
            BinaryOps real = new BinaryOps(65.9);
            // The expectations drop the fraction, so 65.9 reads as 65, which is 'A'.
            Assert.Equal('A', real.AsChar());
            Assert.Equal(new UIntPtr(65), real.ToUIntPtr());
            Assert.Equal(65.9f, real.GetSingle());
        }

        [Fact]
        public void PairValueWritesSourceValueToBoth()
        {
            Int64Value source = new Int64Value(0);
            BinaryOps target = new BinaryOps(0);
            // The write goes through a copy of the pair, yet the target still changes, and it
            // receives the converted 2 rather than 2.5.
            StackValue pair = new PairValue(source, target).Copy();
            pair.SetValue(2.5);
            Assert.Equal(2L, pair.GetValue());
            Assert.Equal(2.0, target.GetDouble());
            // The pair reports the type of its long source.
            Assert.Equal(typeof(long), pair.GetValueType());
        }

        [Fact]
        public void ArgumentBinderPinsAndFreesOnce()
        {
            byte[] data = new byte[4];
            ArgumentBinder binder = new ArgumentBinder();
            IntPtr address = binder.PinObject(data);
            Marshal.WriteByte(address, 2, 42);
            Assert.Equal(42, data[2]);
            binder.Dispose();
            // A second Dispose is expected not to throw.
            binder.Dispose();
        }
    }
}
