/*
 * Wraps a Guid and adds a text form built from its sixteen bytes in ToByteArray order. Each byte
 * is written as lowercase two-digit hex, bytes are separated by spaces, and a hyphen comes before
 * the ninth byte. TryParse accepts either a standard Guid string or this byte form. The converter
 * lets component-model code build instances from strings and falls back to Guid.Empty when parsing
 * fails.
 */
using System.ComponentModel;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralsalia.Common
{
    [TypeConverter(typeof(FusionGuidConverter))]
    public class FusionGuid
    {
        /// <summary>
        /// Splits on either a space or a hyphen, so both separators of the byte form count as
        /// boundaries.
        /// </summary>
        private static readonly Regex pattern = new Regex("[ -]");

        public Guid Guid { get; set; }

        public static FusionGuid FromGuid(Guid guid)
        {
            return new FusionGuid { Guid = guid };
        }

        public static bool TryParse(string s, out FusionGuid result)
        {
            result = null;
            if (String.IsNullOrEmpty(s))
                return false;

            // Standard Guid formats are tried first; if the Guid constructor throws, parsing moves
            // on to the byte form.
            try
            {
                var guid = new Guid(s);
                result = new FusionGuid { Guid = guid };
                return true;
            }
            catch (Exception)
            { }

            string[] parts = pattern.Split(s);
            // Requires exactly 16 parts; doubled separators produce extra empty parts, so the
            // count check rejects them.
            if (parts.Length != 16)
                return false;

            byte[] bytes = new byte[16];
            int i;
            for (i = 0; i < parts.Length; i++)
            {
                try
                {
                    // Each part is parsed as base-16; a value above ff or a non-hex character
                    // fails the whole parse.
                    bytes[i] = Convert.ToByte(parts[i], 16);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            // new Guid(byte[]) reads bytes in the same order that ToByteArray writes them, so text
            // from ToString parses back to the same Guid.
            result = new FusionGuid { Guid = new Guid(bytes) };

            return true;
        }

        public override string ToString()
        {
            var bytes = Guid.ToByteArray();
            var sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Byte 8 is preceded by a hyphen and every other byte after the first by a space,
                // giving "00 01 02 03 04 05 06 07-08 09 0a 0b 0c 0d 0e 0f".
                if (i == 8)
                    sb.Append('-');
                else if (i > 0)
                    sb.Append(' ');

                sb.Append(bytes[i].ToString("X2"));
            }
            return sb.ToString().ToLower();
        }
    }

    public class FusionGuidConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
                return true;

            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            FusionGuid guid;
            if ((value as string) != null && FusionGuid.TryParse(value as string, out guid))
                return guid;

            // A null, non-string or unparsable value becomes a wrapper around Guid.Empty instead
            // of causing an exception.
            return new FusionGuid { Guid = Guid.Empty };
        }
    }
}
