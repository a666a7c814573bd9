/*
 * Class attribute holding one flag, given to the constructor and read back through
 * Sis2AccessRequired; derived classes inherit it.
 */
using System;

namespace Ralsalia.Server.Tools
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class Sis2AccessRequiredAttribute : Attribute
    {
        /// <summary>
        /// Set only in the constructor, so the value never changes afterwards.
        /// </summary>
        private readonly bool sis2AccessRequired;

        public Sis2AccessRequiredAttribute(bool sis2AccessRequired)
        {
            this.sis2AccessRequired = sis2AccessRequired;
        }

        public bool Sis2AccessRequired
        {
            get { return sis2AccessRequired; }
        }
    }
}
