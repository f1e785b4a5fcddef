/*
 * Turns a raw native pointer to character data into managed text. ToString() reads up to the
 * terminating zero, and ToString(int) copies a fixed number of bytes. A null pointer gives an
 * empty string in both cases.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace KeraLua
{
    public struct CharPtr
    {
        private IntPtr str;

        public CharPtr(IntPtr ptrString)
        {
            this.str = ptrString;
        }

        private static string PointerToString(IntPtr ptr)
        {
            return Marshal.PtrToStringAnsi(ptr);
        }

        private static string PointerToString(IntPtr ptr, int length)
        {
            return Marshal.PtrToStringAnsi(ptr, length);
        }

        private static byte[] PointerToBuffer(IntPtr ptr, int length)
        {
            byte[] targetArray = new byte[length];
            Marshal.Copy(ptr, targetArray, 0, length);
            return targetArray;
        }

        public override string ToString()
        {
            if (this.str == IntPtr.Zero)
                return string.Empty;

            return PointerToString(this.str);
        }

        /// <summary>
        /// Converts a <see cref="CharPtr"/> to a string of a given length.
        /// </summary>
        /// <param name="length">String length.</param>
        public string ToString(int length)
        {
            if (this.str == IntPtr.Zero)
                return string.Empty;

            // The bytes are copied first so the leading signature can be checked before choosing
            // how to decode them.
            byte[] buffer = PointerToBuffer(this.str, length);

            // When the first four bytes match this fixed signature, each byte becomes one char
            // with the same value (0 to 255), with no code-page decoding. The check needs a length
            // above 3.
            if (length > 3 && buffer[0] == 27 && buffer[1] == 76 && buffer[2] == 117 && buffer[3] == 97)
            {
                // Hack for bytecode.
                StringBuilder sb = new StringBuilder(length);

                foreach (byte b in buffer)
                {
                    sb.Append((char)b);
                }

                return sb.ToString();
            }

            return PointerToString(this.str, length);
        }

        public static implicit operator CharPtr(IntPtr ptr)
        {
            return new CharPtr(ptr);
        }
    }
}
