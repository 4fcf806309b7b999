// Stand-in for the maker's HSUtils library, which is not available here: only the members that
// HSPIVCIVUtils calls, written from those calls.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace HSUtils
{
    /// <summary>
    /// Gives an enum member a readable text, which ToStringValue returns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The StringValue text of the member, else the member's name.
        /// </summary>
        public static string ToStringValue(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<StringValueAttribute>()?.Value ?? value.ToString();
        }
    }

    public enum CommonReturnCode
    {
        OK = 0,
        NO_ERROR = OK,
        ERR_General_Failure,
        ERR_How_you_gonna_recover_from_this,
        ERR_APPROVED_Mode_Violation,
        ERR_Memory_problem,
        ERR_Out_of_Memory,
        ERR_Key_Handle_Invalid,
        ERR_System_is_busy,
        ERR_Input_is_bad,
        ERR_Invalid_Parameter,
        ERR_Insufficient_Buffer,
        ERR_NETWORK_GENERAL,
        ERR_ASN1_PROCESSING_ERROR,
        ERR_Unexpected_return_value,
        ERR_Unknown_Encoding,
        ERR_Internal_proccess_failure,
        ERR_ILLEGAL_FORMAT
    }

    public static class Utilities
    {
        /// <summary>
        /// Lines of sixteen bytes: the offset, the bytes in hex and their printable ASCII, each
        /// line started by prefix.
        /// </summary>
        public static string DumpHexWithAscii(byte[] data, int length, string prefix)
        {
            StringBuilder dump = new StringBuilder();
            for (int line = 0; line < length; line += 16)
            {
                dump.Append(prefix).AppendFormat("{0:X8}  ", line);
                StringBuilder ascii = new StringBuilder();
                for (int i = line; i < line + 16; i++)
                {
                    dump.Append(i < length ? data[i].ToString("X2") + " " : "   ");
                    if (i < length)
                    {
                        ascii.Append(data[i] >= 0x20 && data[i] < 0x7F ? (char)data[i] : '.');
                    }
                }
                dump.Append(' ').Append(ascii).Append('\n');
            }
            return dump.ToString();
        }

        public static int GetLastError()
        {
            return Marshal.GetLastPInvokeError();
        }

        public static string GetLastErrorMessage(int error)
        {
            return Marshal.GetPInvokeErrorMessage(error);
        }
    }

    /// <summary>
    /// Copies managed data to and from the unmanaged heap (Marshal.AllocHGlobal).
    /// </summary>
    public static class UnmanagedMemoryUtils
    {
        public static IntPtr ByteArrayToIntPtr(byte[] data, int length)
        {
            IntPtr ptr = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, ptr, length);
            return ptr;
        }

        public static CommonReturnCode ByteArrayToIntPtr(byte[] data, int length, ref IntPtr outPtr)
        {
            outPtr = ByteArrayToIntPtr(data, length);
            return CommonReturnCode.OK;
        }

        public static CommonReturnCode StructureToIntPtr<T>(T structure, ref IntPtr outPtr)
        {
            outPtr = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            Marshal.StructureToPtr<T>(structure, outPtr, false);
            return CommonReturnCode.OK;
        }

        /// <summary>
        /// The elements one after another in one block, as a C array of T.
        /// </summary>
        public static IntPtr ArrayToIntPtr<T>(T[] array)
        {
            int size = Marshal.SizeOf<T>();
            IntPtr ptr = Marshal.AllocHGlobal(size * array.Length);
            for (int i = 0; i < array.Length; i++)
            {
                Marshal.StructureToPtr<T>(array[i], ptr + (i * size), false);
            }
            return ptr;
        }

        public static void FreeMemory(IntPtr ptr)
        {
            Marshal.FreeHGlobal(ptr);
        }

        public static void FreeMemory(ref IntPtr ptr)
        {
            Marshal.FreeHGlobal(ptr);
            ptr = IntPtr.Zero;
        }
    }

    public static class ArrayExtensions
    {
        public static void Fill<T>(this T[] array, T value)
        {
            Array.Fill(array, value);
        }
    }
}
