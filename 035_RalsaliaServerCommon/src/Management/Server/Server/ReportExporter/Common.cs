/*
 * Declares the report exporter's horizontal alignment and delegates for formatting values,
 * building formatters from string parameters, and turning type, property and data into a Frame.
 */
using System;

namespace Ralsalia.Server.Common.Management.Server.Server.ReportExporter
{
    public enum HorizontalAlign
    {
        Left,
        Center,
        Right
    }

    public delegate object Formatter(object data);
    public delegate Formatter FormatterGenerator(params string[] param);
    public delegate Frame PluginHandler(Type type, string property, object data);
}
