/*
 * Empty marker attribute, allowed once per class and inherited by derived classes; it carries no
 * data.
 */
using System;

namespace Ralsalia.Server.Tools
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class SettingsExportAttribute : Attribute
    {
    }
}
