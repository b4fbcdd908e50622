/*
 * Builds a few values, runs each operation once on them and prints the value, plus the flag word
 * of the sum, then shows a pair write and a write through a pinned array's address.
 */
using System;
using System.Runtime.InteropServices;

// A caller's part of NumericOps: it makes a few values and prints the result of each job once.
public partial class NumericOps
{
    public static void Main()
    {
        Int64Value minusOne = new Int64Value(-1);
        Int64Value one = new Int64Value(1);
        // A second 1 with flag word 16, passed as the right operand to ask for the unsigned form;
        // the tests expect 64 from the signed compare and 0 from the unsigned one, since -1 read
        // unsigned is the largest value.
        Int64Value unsignedOne = new Int64Value(1);
        unsignedOne.SetDepth(16);
        Console.WriteLine("compare -1, 1 signed: " + Int64Value.CompareValues(minusOne, one).GetValue());
        Console.WriteLine("compare -1, 1 unsigned: " + Int64Value.CompareValues(minusOne, unsignedOne).GetValue());

        StackValue sum = Int64Value.CombineBits(new Int64Value(long.MaxValue), one);
        Console.WriteLine("long.MaxValue + 1: " + sum.GetValue() + ", flags " + sum.GetDepth());
        Console.WriteLine("-8 >> 1 logical: " + Int64Value.ShiftRight(new Int64Value(-8), unsignedOne).GetValue());

        BinaryOps half = new BinaryOps(0.5);
        Console.WriteLine("0.5 + 1: " + BinaryOps.Add(half, one).GetValue());
        Console.WriteLine("compare 0.5, 1: " + BinaryOps.CompareDoubles(half, one).GetValue());

        Int64Value source = new Int64Value(0);
        BinaryOps target = new BinaryOps(0);
        // The long source turns 2.5 into 2, and the target gets that 2 rather than 2.5, which is
        // what the pair test expects.
        new PairValue(source, target).SetValue(2.5);
        Console.WriteLine("pair set to 2.5: source " + source.GetValue() + ", target " + target.GetValue());

        byte[] data = new byte[4];
        using (ArgumentBinder binder = new ArgumentBinder())
        {
            // The byte is written into the managed array itself, so data[0] still reads 42 after
            // the binder is disposed.
            IntPtr address = binder.PinObject(data);
            Marshal.WriteByte(address, 42);
        }
        Console.WriteLine("pinned array, written through its address and disposed: data[0] = " + data[0]);
    }
}
