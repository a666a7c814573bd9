/*
 * Attribute that can be placed only on methods. It carries a single ForceAuthorization flag and
 * has no logic of its own.
 */
using System;
using System.Web.Http;
using System.Web.Http.Controllers;

using Web.Common;

using Web.Management.Controllers;

namespace Web.Management.Core.Filters
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CustomActionAuthorizeAttribute : Attribute
    {
        [System.ComponentModel.DefaultValue(true)]
        public bool ForceAuthorization { get; set; }
    }
}
