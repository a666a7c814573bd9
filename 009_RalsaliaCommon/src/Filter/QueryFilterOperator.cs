/*
 * Represents a query filter operator as a single short code that is serialized as an XML
 * attribute. A static property exists for each named code, and display text maps both ways through
 * ManagementStrings. FromString turns text into a code, ToString(short) turns a code into text,
 * and both throw ApplicationException for anything unrecognized. Equality and hashing depend only
 * on the code, so separately created instances with the same code compare equal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.Filter
{
    [Serializable()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DebuggerStepThrough]
    public class QueryFilterOperator : IDisplayEnum<short>
    {
        /// <summary>
        /// The numbering skips 5, so a CodeValue of 5 casts to a Codes value with no name and is
        /// rejected by ToString(short). A new member must also be added to values, FromString and
        /// ToString(short).
        /// </summary>
        public enum Codes
        {
            Eq = 0,
            Gt = 1,
            Lt = 2,
            Contains = 3,
            NotContains = 4,
            Neq = 6,
            Begins = 7,
            Ends = 8,
            Ge = 9,
            Le = 10,
            In = 11
        };

        /// <summary>
        /// Holds every Codes member as a short in ascending numeric order. This is one static list
        /// shared by all instances and handed out by Values.
        /// </summary>
        private static readonly IList<short> values = new List<short>
            {
                (short)Codes.Eq,//0 = Eq
                (short)Codes.Gt,//1 = Gt
                (short)Codes.Lt,//2 = Lt
                (short)Codes.Contains,//3 = Contains
                (short)Codes.NotContains,//4 = NotContains
                (short)Codes.Neq,//6 = Neq
                (short)Codes.Begins,//7 = Begins
                (short)Codes.Ends,//8 = Ends
                (short)Codes.Ge,//9 = Ge
                (short)Codes.Le,//10 = Le
                (short)Codes.In,//11 = In
            };


        #region Constructors

        /// <summary>
        /// Leaves CodeValue at 0, which is Eq. XmlSerializer needs this parameterless constructor
        /// to create an instance before it sets CodeValue from the attribute.
        /// </summary>
        public QueryFilterOperator()
        {
        }

        public QueryFilterOperator(Codes code)
        {
            // The code is the instance's only state, and EnumValue, equality and the hash are all
            // derived from it.
            CodeValue = (short)code;
        }

        #endregion

        #region Enum Values

        /// <summary>
        /// Each of these properties builds a new instance on every read, so two reads of Eq are
        /// different objects. Compare them with Equals, because == stays reference comparison for
        /// this class.
        /// </summary>
        public static QueryFilterOperator Eq
        {
            get { return new QueryFilterOperator(Codes.Eq); }//0 - Eq
        }

        public static QueryFilterOperator Gt
        {
            get { return new QueryFilterOperator(Codes.Gt); }//1 - Gt
        }

        public static QueryFilterOperator Lt
        {
            get { return new QueryFilterOperator(Codes.Lt); }//2 - Lt
        }

        public static QueryFilterOperator Contains
        {
            get { return new QueryFilterOperator(Codes.Contains); }//3 - Contains
        }

        public static QueryFilterOperator NotContains
        {
            get { return new QueryFilterOperator(Codes.NotContains); }//4 - NotContains
        }

        public static QueryFilterOperator Neq
        {
            get { return new QueryFilterOperator(Codes.Neq); }//6 - Neq
        }

        public static QueryFilterOperator Begins
        {
            get { return new QueryFilterOperator(Codes.Begins); }//7 - Begins
        }

        public static QueryFilterOperator Ends
        {
            get { return new QueryFilterOperator(Codes.Ends); }//8 - Ends
        }

        public static QueryFilterOperator Ge
        {
            get { return new QueryFilterOperator(Codes.Ge); }//9 - Ge
        }

        public static QueryFilterOperator Le
        {
            get { return new QueryFilterOperator(Codes.Le); }//10 - Le
        }

        public static QueryFilterOperator In
        {
            get { return new QueryFilterOperator(Codes.In); }//11 - In
        }


        #endregion

        /// <summary>
        /// Returns the shared static list itself, not a copy, so every instance hands out the same
        /// object.
        /// </summary>
        public IList<short> Values
        {
            get { return values; }
        }

        /// <summary>
        /// Nothing ties this value to a named code, so deserialized or assigned input can hold any
        /// short, including 5 or a negative number.
        /// </summary>
        [XmlAttribute()]
        public short CodeValue { get; set; }

        public Codes EnumValue
        {
            // Casts without validation; a CodeValue of 5 yields (Codes)5 here instead of an error.
            get { return (Codes)CodeValue; }
        }

        public string DisplayStringValue
        {
            // Goes through ToString(short), so a code with no name throws when read; for example,
            // CodeValue 5 raises ApplicationException.
            get { return ToString((short)EnumValue); }
        }

        /// <summary>
        /// Compares the input with each operator's ManagementStrings text in turn and returns the
        /// code of the first match; for example, the GreaterThan text returns 1. The order of the
        /// checks matters only if two texts are identical, in which case the earlier one wins.
        /// </summary>
        public short FromString(string input)
        {
            if (StringUtils.Equals(ManagementStrings.Equals(), input))
            {
                return (short)Codes.Eq; //0 - Eq
            }
            if (StringUtils.Equals(ManagementStrings.GreaterThan(), input))
            {
                return (short)Codes.Gt; //1 - Gt
            }
            if (StringUtils.Equals(ManagementStrings.Contains(), input))
            {
                return (short)Codes.Contains; //3 - Contains
            }
            if (StringUtils.Equals(ManagementStrings.LessThan(), input))
            {
                return (short)Codes.Lt; //2 - Lt
            }
            if (StringUtils.Equals(ManagementStrings.DoesntContain(), input))
            {
                return (short)Codes.NotContains; //4 - NotContains
            }
            if (StringUtils.Equals(ManagementStrings.DoesntEqual(), input))
            {
                return (short)Codes.Neq; //6 - Neq
            }
            if (StringUtils.Equals(ManagementStrings.BeginsWith(), input))
            {
                return (short)Codes.Begins; //7 - Begins
            }
            if (StringUtils.Equals(ManagementStrings.EndsWith(), input))
            {
                return (short)Codes.Ends; //8 - Ends
            }
            if (StringUtils.Equals(ManagementStrings.GreaterThanOrEquals(), input))
            {
                return (short)Codes.Ge; //9 - Ge
            }
            if (StringUtils.Equals(ManagementStrings.LessThanOrEquals(), input))
            {
                return (short)Codes.Le; //10 - Le
            }
            if (StringUtils.Equals(ManagementStrings.In(), input))
            {
                return (short)Codes.In; //11 - In
            }

            // Reached when the input matches none of the eleven operator texts.
            throw new ApplicationException("string doesn't match known code");
        }

        public IList<short> Matches(string input)
        {
            return null;
        }

        /// <summary>
        /// Reverses FromString by mapping a short through Codes to its ManagementStrings text. As
        /// long as the eleven texts differ, FromString(ToString(c)) returns c for every named code.
        /// </summary>
        public string ToString(short input)
        {
            switch ((Codes)input)
            {
                // The cases are not in numeric order (Contains comes before Lt), but switch
                // matching makes that order irrelevant.
                case Codes.Eq: //0 - Eq
                    return ManagementStrings.Equals();

                case Codes.Gt: //1 - Gt
                    return ManagementStrings.GreaterThan();

                case Codes.Contains: //3 - Contains
                    return ManagementStrings.Contains();

                case Codes.Lt: //2 - Lt
                    return ManagementStrings.LessThan();

                case Codes.NotContains: //4 - NotContains
                    return ManagementStrings.DoesntContain();

                case Codes.Neq: //6 - Neq
                    return ManagementStrings.DoesntEqual();

                case Codes.Begins: //7 - Begins
                    return ManagementStrings.BeginsWith();

                case Codes.Ends: //8 - Ends
                    return ManagementStrings.EndsWith();

                case Codes.Ge: //9 - Ge
                    return ManagementStrings.GreaterThanOrEquals();

                case Codes.Le: //10 - Le
                    return ManagementStrings.LessThanOrEquals();

                case Codes.In: //11 - In
                    return ManagementStrings.In();
            }

            // Reached for any short that is not a named code, such as 5, 12 or -1.
            throw new ApplicationException("unknown code");
        }

        #region Equals/HashCode

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Uses an exact type check, so an instance of a derived class never equals a
            // QueryFilterOperator through this overload.
            if (obj.GetType() != typeof(QueryFilterOperator)) return false;
            return Equals((QueryFilterOperator)obj);
        }

        public bool Equals(QueryFilterOperator obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Resolves to the static object.Equals, which boxes both shorts and compares them by
            // value.
            return Equals(obj.CodeValue, CodeValue);
        }

        public override int GetHashCode()
        {
            // The short widens to int, so each named code hashes to its own number (Ge hashes to
            // 9) and equal codes always hash the same.
            return CodeValue;
        }

        #endregion
    }
}
