/*
 * Provides base classes that turn a user's typed filter text into typed values. Every parser
 * offers Parse, which gives one value or null, and Matches, which gives a list of candidate values
 * or null when there are none. Enum-backed parsers delegate both calls to a display-enum helper
 * created once per parser, while single-match parsers derive Matches from Parse. Unparsable text
 * comes back as null rather than as an exception.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;

namespace Management.ClientCommon
{
    /// <summary>
    /// Implementing classes should also have the InputParserTypeAttribute with the
    /// proper ElementProperties value.
    /// </summary>
    public abstract class DisplayEnumInputParser<T, TU> : IInputParser where T: IDisplayEnum<TU>, new()
    {
        /// <summary>
        /// Created once per parser through the new() constraint and reused for every Parse and
        /// Matches call.
        /// </summary>
        private readonly T enumType;

        protected DisplayEnumInputParser()
        {
            enumType = new T();
        }

        public object Parse(string input)
        {
            object ret;
            try
            {
                // Any exception from FromString is swallowed and reported as null.
                ret = enumType.FromString(input);
            }
            catch (Exception e)
            {
                ret = null;
            }
            return ret;
        }

        public IList<object> Matches(string input)
        {
            IList<object> ret;
            try
            {
                var values = enumType.Matches(input);
                var retList = new List<object>(values.Count);
                foreach (var val in values)
                {
                    retList.Add(val);
                }
                // An empty result becomes null rather than an empty list, as in
                // SingleMatchInputParser, so callers need only a null check for "no match".
                ret = retList.Count == 0 ? null : retList;
            }
            catch (Exception e)
            {
                ret = null;
            }
            return ret;
        }
    }
    
    /// <summary>
    /// Fixes the enum's underlying value type to bool; the int, long and byte variants below do the
    /// same for their types.
    /// </summary>
    public abstract class DisplayBoolEnumInputParser<T> : DisplayEnumInputParser<T, bool> where T : IDisplayEnum<bool>, new()
    {
    }

    public abstract class DisplayIntEnumInputParser<T> : DisplayEnumInputParser<T, int> where T : IDisplayEnum<int>, new()
    {
    }

    public abstract class DisplayLongEnumInputParser<T> : DisplayEnumInputParser<T, long> where T : IDisplayEnum<long>, new()
    {
    }

    public abstract class DisplayByteEnumInputParser<T> : DisplayEnumInputParser<T, byte> where T : IDisplayEnum<byte>, new()
    {
    }

    public abstract class SingleMatchInputParser : IInputParser 
    {
        public abstract object Parse(string input);

        /// <summary>
        /// Wraps the single value from Parse in a one-item list, or returns null when parsing
        /// fails; subclasses may override this to offer several matches.
        /// </summary>
        public virtual IList<object> Matches(string input)
        {
            var result = Parse(input);
            if (result != null)
            {
                return new List<object>(1) { result };
            }
            return null;
        }
    }


    /// <summary>
    /// Base class for numeric filed filter parsing. Types inheriting this
    /// need to be marked with InputParserTypeAttribute with the proper property.
    /// </summary>
    public abstract class NumericLongInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            long result;
            // TryParse uses the current culture and integer style, so "1,000" or "1.5" fail and
            // yield null.
            var successful = long.TryParse(input, out result);
            if (!successful)
            {
                return null;
            }
            return result;
        }
    }

    /// <summary>
    /// Base class for numeric filed filter parsing. Types inheriting this
    /// need to be marked with InputParserTypeAttribute with the proper property.
    /// </summary>
    public abstract class NumericFloatInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            float result;
            // float.TryParse uses the current culture's separators, so "1.5" parses only where '.'
            // is the decimal point.
            var successful = float.TryParse(input, out result);
            if (!successful)
            {
                return null;
            }
            return result;
        }
    }

    public abstract class NumericIntInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            int result;
            // Values outside int's range fail and yield null, e.g. "3000000000".
            var successful = int.TryParse(input, out result);
            if (!successful)
            {
                return null;
            }
            return result;
        }
    }

    public abstract class PercentageInputParser : SingleMatchInputParser
    {
        public override object Parse(string input)
        {
            int result;
            // Only '%' characters at either end are removed, so "50%", "%50" and "50%%" all give
            // 50 while "5%0" fails; no range check follows, so "150%" gives 150.
            var successful = int.TryParse(input.Trim(new[] { '%' }), out result);
            if (!successful)
            {
                return null;
            }
            return result;
        }
    }

}
