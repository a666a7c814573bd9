/*
 * Attribute that carries a single ForceToken flag and has no logic of its own. No AttributeUsage
 * restricts where it can be applied.
 */
using System;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;


using Web.Common;

using Web.Management.Controllers;


namespace Web.Management.Core.Filters
{
    public class ActionValidationAttribute : Attribute
    {
        [System.ComponentModel.DefaultValue(true)]
        public bool ForceToken { get; set; }
    }
}
