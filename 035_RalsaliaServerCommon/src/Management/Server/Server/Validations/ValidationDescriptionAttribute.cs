/*
 * Attaches validation problem codes to a class; several may be stacked on one class, and
 * subclasses inherit them.
 */
using System;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class ValidationDescriptionAttribute : Attribute
    {
        private readonly ValidationProblemCode problemCode;
        /// <summary>
        /// Null when the one-argument constructor is used, meaning no blocking choice was given;
        /// the two-argument constructor always sets it.
        /// </summary>
        private readonly Boolean? isBlocking;

        public ValidationDescriptionAttribute(ValidationProblemCode problemCode)
        {
            this.problemCode = problemCode;
        }

        public ValidationDescriptionAttribute(ValidationProblemCode problemCode, Boolean isBlocking)
        {
            this.problemCode = problemCode;
            this.isBlocking = isBlocking;
        }

        public ValidationProblemCode ProblemCode
        {
            get { return problemCode;}
        }

        public Boolean? IsBlocking
        {
            get { return isBlocking; }
        }
    }
}
