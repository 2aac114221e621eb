/*
 * Assertion helpers for the test classes that derive from this one: each check compares expected
 * and actual values and throws an Exception describing the first mismatch. Checks cover ints,
 * longs, byte buffers compared in full or through a byte mask, and the high bit of a buffer's
 * first byte.
 */
using System;

using Debug = System.Diagnostics.Debug;

using ObexPdu = Brecham.Obex.ObexPdu;

namespace TestSpec101
{
    internal class AssertHanger
    {
        public void assertIsFail()
        {
            throw new Exception("assert IsFail");
        }

        public void assert(int expected, int result)
        {
            if (expected != result)
                throw new Exception(
                    "assert ints"
                    + "--expected=" + expected
                    + " was=" + result);
        }

        public void assert(long expected, long result)
        {
            if (expected != result)
                throw new Exception(
                    "assert longs"
                    + "--expected=" + expected
                    + " was=" + result);
        }

        /// <summary>
        /// Passes only when length equals expected.Length and the first length bytes of result
        /// match; result may be longer, and its bytes past length are ignored. The range check runs
        /// first, so a too-large length throws ArgumentOutOfRangeException before any comparison.
        /// </summary>
        public void assert(byte[] expected, byte[] result, int length)
        {
            if (length > result.Length)
            {
                throw new ArgumentOutOfRangeException("length", "Is bigger than the given result array.");
            }
            if (expected.Length != length)
                throw new Exception(
                    "assert bufsWLength"
                    + "--Different Lengths, expected=" + expected.Length
                    + " was=" + length);
            for (int i=0; i<expected.Length; i++)
            {
                if (expected[i] != result[i])
                    throw new Exception(
                        "assert bufsWLength"
                        + "--Different at index=" + i + " expected=" + expected[i]
                        + " was=" + result[i]);
            }
        }

        /// <summary>
        /// Each result byte is ANDed with the mask byte at the same index before comparing, and
        /// indices past the end of mask are compared in full. For example, mask {0xF0} with result
        /// {0x3A, 0x05} compares 0x30 and then 0x05. Failure messages show the unmasked result
        /// byte.
        /// </summary>
        public void assert(byte[] expected, byte[] mask, byte[] result, int length)
        {
            if (length > result.Length)
            {
                throw new ArgumentOutOfRangeException("length", "Is bigger than the given result array.");
            }
            if (null==mask)  throw new ArgumentNullException("mask");
            if (0 == mask.Length)  throw new ArgumentException("Mask array should be zero length.");
            if (expected.Length != length)
                throw new Exception(
                    "assert bufsWLength"
                    + "--Different Lengths, expected=" + expected.Length
                    + " was=" + length);
            for (int i=0; i<expected.Length; i++)
            {
                int actual = result[i];
                if (i < mask.Length)
                {
                    actual &= mask[i];
                }
                if (expected[i] != actual)
                    throw new Exception(
                        "assert bufsWLength"
                        + "--Different at index=" + i + " expected=" + expected[i]
                        + " was=" + result[i]);
            }
        }

        /// <summary>
        /// Passes when bit 0x80 of the first byte is set, because the masked value is compared with
        /// 0x80 rather than with the whole byte.
        /// </summary>
        public void assertIsFinal(byte[] buf)
        {
            assert(0x80, buf[0]&0x80);
        }

        /// <summary>
        /// Makes the same test as assertIsFinal but returns the answer instead of throwing.
        /// </summary>
        public bool IsFinal(byte[] buf)
        {
            return (0x80==(buf[0]&0x80));
        }

    }
}
