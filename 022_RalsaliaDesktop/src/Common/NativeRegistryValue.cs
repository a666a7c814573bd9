/*
 * Holds one registry value as a name, a numeric type and a raw byte buffer, and converts that
 * buffer to and from strings, string lists, binary data and 32-bit numbers. The From* factories
 * encode the data and set dataSize to the buffer length. The As* readers decode the buffer again,
 * with strings and string lists stored as UTF-16 that ends in zero characters. Equality compares
 * size, name, type and every byte, while the hash uses only the name.
 */
namespace Ralsalia.Desktop.Common
{
    using System;
    using System.Text;
    using System.Collections.Generic;

    public class NativeRegistryValue
    {
        public string name;
        public UInt32 type;
        /// <summary>
        /// Count of meaningful bytes in data. The string readers decode only this many bytes, so it
        /// must not exceed data.Length.
        /// </summary>
        public Int32 dataSize;
        public byte[] data;

        public override string ToString()
        {
            // The first four bytes are shown as an unsigned number only when there are at least
            // four; shorter data shows an empty string.
            string firstBytes = data.Length >= 4 ? BitConverter.ToUInt32(data, 0).ToString() : string.Empty;
            return string.Format("NativeRegistryValue Name: {0} Type: {1} DataSize: {2} First 4 bytes: {3}, AsString: {4}", name, type, dataSize, firstBytes, AsString(this));
        }

        public static string AsString(NativeRegistryValue value)
        {
            if (value == null)
            {
                return null;
            }

            // Decodes dataSize bytes as UTF-16, drops trailing zero characters, and keeps only the
            // text before the first zero that remains. For example, "ab\0cd\0\0" yields "ab".
            return Encoding.Unicode.GetString(value.data, 0, value.dataSize).TrimEnd('\0').Split('\0')[0];
        }

        public static string[] AsMultiString(NativeRegistryValue value)
        {
            if (value == null)
            {
                return null;
            }

            // Example: "a\0b\0\0" trims to "a\0b", which then splits into ["a","b"].
            var raw = Encoding.Unicode.GetString(value.data, 0, value.dataSize).TrimEnd('\0');
            // When only zero characters were present, the result is an empty array rather than an
            // array holding one empty string.
            if (raw.Length == 0)
            {
                return new string[0];
            }

            // A double zero inside the text ends the list. For example, "a\0\0b" keeps only "a".
            raw = raw.Split(new string[] { "\0\0" }, StringSplitOptions.None)[0];
            return raw.Split('\0');
        }

        public static byte[] AsBinary(NativeRegistryValue value)
        {
            return value.data;
        }

        public static UInt32 AsDword(NativeRegistryValue value)
        {
            // Reads the first four bytes in the machine's byte order, so data must hold at least
            // four bytes.
            return BitConverter.ToUInt32(value.data, 0);
        }

        public static NativeRegistryValue FromMultiString(string valueName, string[] values)
        {
            NativeRegistryValue value = new NativeRegistryValue();
            value.name = valueName;
            value.type = Constants.REG_MULTI_SZ;
            value.data = ConvertToMultiString(values);
            value.dataSize = value.data.Length;
            return value;
        }

        public static NativeRegistryValue FromString(string valueName, string valueData, UInt32 type)
        {
            NativeRegistryValue value = new NativeRegistryValue();
            value.name = valueName;
            value.type = type;
            value.data = ConvertToString(valueData);
            value.dataSize = value.data.Length;
            return value;
        }

        public static NativeRegistryValue FromString(string valueName, string valueData)
        {
            return FromString(valueName, valueData, Constants.REG_SZ);
        }

        public static NativeRegistryValue FromExpandString(string valueName, string valueData)
        {
            return FromString(valueName, valueData, Constants.REG_EXPAND_SZ);
        }

        public static NativeRegistryValue FromBinary(string valueName, byte[] valueData)
        {
            NativeRegistryValue value = new NativeRegistryValue();
            value.name = valueName;
            value.type = Constants.REG_BINARY;
            value.data = valueData;
            value.dataSize = value.data.Length;
            return value;
        }

        private static byte[] ConvertToString(string value)
        {
            // Appends one zero character so the stored string is terminated. For example, "ab"
            // becomes six bytes.
            return Encoding.Unicode.GetBytes(value + "\0");
        }

        public static NativeRegistryValue FromDword(string valueName, UInt32 data)
        {
            NativeRegistryValue value = new NativeRegistryValue();
            value.name = valueName;
            value.type = Constants.REG_DWORD;
            value.data = BitConverter.GetBytes(data);
            value.dataSize = value.data.Length;
            return value;
        }

        /// <summary>
        /// Each entry is followed by one UTF-16 zero character, and a final extra zero character
        /// closes the list. For example, ["a","b"] gives 2+2+2+2+2 = 10 bytes, and an empty array
        /// gives 2 bytes.
        /// </summary>
        static byte[] ConvertToMultiString(string[] values)
        {
            List<byte> bytes = new List<byte>();
            foreach (string value in values)
            {
                bytes.AddRange(Encoding.Unicode.GetBytes(value));
                bytes.Add(0);
                bytes.Add(0);
            }
            bytes.Add(0);
            bytes.Add(0);
            return bytes.ToArray();
        }

        public override bool Equals(object other)
        {
            // Objects of a different runtime type, including subclasses, never compare equal.
            if (other.GetType() != GetType())
            {
                return false;
            }
            NativeRegistryValue regValue = (NativeRegistryValue)other;
            return regValue.dataSize.Equals(this.dataSize) &&
                   regValue.name.Equals(this.name) &&
                   regValue.type.Equals(this.type) && EqualData(regValue.data);
        }

        public override int GetHashCode()
        {
            // Equal values always share a name, so they hash alike. Values that differ only in
            // type or data share a hash.
            return name.GetHashCode();
        }

        /// <summary>
        /// A null array matches only a null array. Otherwise the lengths and every byte must match.
        /// </summary>
        private bool EqualData(byte[] otherData)
        {
            if (otherData == null)
            {
                return data == null;
            }

            if (this.data.Length != otherData.Length)
            {
                return false;
            }
            for (int i = 0; i < this.data.Length; ++i)
                if (this.data[i] != otherData[i])
                    return false;
            return true;
        }
    }
}
