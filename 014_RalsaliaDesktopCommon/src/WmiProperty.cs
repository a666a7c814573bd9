/*
 * Runs one WMI select query for a class and turns the requested fields of every returned instance
 * into name/value characteristics. ToCharacteristics runs the query, builds one placeholder per
 * field or one entry per field per instance, then disposes the returned objects. On an
 * initialization failure the fixer may repair WMI, and the query is re-run. Any other failure, or
 * one the fixer declines, disposes partial results and surfaces as WMIQueryException.
 */
using System;
using System.Collections.Generic;
using System.Management;

using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Common
{
    public class WMIProperty
    {
        private ICollection<IWMIObject> wmiProperties;
        private readonly string propertyName;
        private readonly ILogger logger = LogFactory.GetLogger(typeof (WMIProperty));
        private readonly ManagementScope scope;
        private readonly string[] fields;
        private readonly string queryString;
        /// <summary>
        /// Filled by BuildResult or BuildFixedResult and returned by ToCharacteristics; it is never
        /// cleared.
        /// </summary>
        private readonly List<SingleCharacteristic> result = new List<SingleCharacteristic>();
        private readonly IWMIFixer wmiFixer;

        public WMIProperty(ManagementScope scope, string property, string[] fields)
        {
            this.scope = scope;
            propertyName = property;
            this.fields = fields;
            // Example: property Win32_Foo gives "select * from Win32_Foo"; the other constructor
            // appends its extra text after one space.
            queryString = "select * from " + property;
            wmiFixer = T.Self.GetWMIFixer();
        }

        public WMIProperty(ManagementScope scope, string property, string[] fields, string extraQuery)
        {
            this.scope = scope;
            propertyName = property;
            this.fields = fields;
            queryString = "select * from " + property + " " + extraQuery;
            wmiFixer = T.Self.GetWMIFixer();
        }

        private void ExecuteQuery()
        {
            try
            {
                wmiProperties = T.Self.ExecuteWMIQuery(scope, queryString);
                // Tells the fixer the repository works, so its next repair starts from the basic
                // step.
                wmiFixer.NotifySuccessfulWMIQuery();
            }
            catch(ManagementException e)
            {
                HandleManagementException(e);
            }
            catch(Exception e)
            {
                HandleGeneralWMIException(e);
            }
        }

        private void DisposeWmiPropertiesIfNeeded()
        {
            if(wmiProperties == null)
            {
                return;
            }

            foreach(var wmiObject in wmiProperties)
            {
                // The empty using body only disposes each object.
                using(wmiObject) { }
            }

            // Cleared so a later call finds nothing left to dispose.
            wmiProperties = null;
        }

        private void HandleManagementException(ManagementException managementException)
        {
            logger.DebugFormat("Got ManagementException, ErrorCode: {0}", managementException.ErrorCode);

            DisposeWmiPropertiesIfNeeded();
            // Re-runs the whole query, which may recurse again through this handler. It stops once
            // FixIfPossible returns false; WMIFixer does that after a basic repair and a full
            // rebuild with no success in between.
            if(wmiFixer.FixIfPossible(managementException))
            {
                logger.DebugFormat("Attempting to re-execute WMI query after fix.");
                ExecuteQuery();
                return;
            }

            HandleGeneralWMIException(managementException);
        }

        private void HandleGeneralWMIException(Exception exception)
        {
            DisposeWmiPropertiesIfNeeded();
            logger.DebugFormat("Got general exception: {0}, Type: {1} (Scope: {2} Query: {3})", exception.Message,
                               exception.GetType(), scope, queryString);

            logger.Trace(exception.ToString());
            // Only the message carries over; the original type and stack trace appear only in the
            // trace log.
            throw new WMIQueryException(exception.Message);
        }

        private void BuildResult(string[] wmiFields)
        {
            // index counts instances in enumeration order and becomes the bracketed number in each
            // name.
            int index = 0;
            foreach(var property in wmiProperties)
            {
                BuildResult(property, index, wmiFields);
                ++index;
            }
        }

        private void BuildResult(IWMIObject o, int index, IEnumerable<string> wmiFields)
        {
            foreach(var field in wmiFields)
            {
                var characteristic = new SingleCharacteristic
                {
                    Name = FieldName(field, index),
                    Value = SafeGetPropertyValue(o, field)
                };

                result.Add(characteristic);
            }
        }

        private static string SafeGetPropertyValue(IWMIObject o, string field)
        {
            try
            {
                var propertyValue = o.GetPropertyValue(field);
                if (propertyValue == null)
                {
                    // A null value and a failed lookup give the same marker text.
                    return "*Missing Field";
                }
                
                return propertyValue.ToString();
            }
            catch (Exception)
            {
                return "*Missing Field";
            }
        }

        private string FieldName(string field, int index)
        {
            // Example: field Name on a single instance gives Win32_Foo.Name; with two instances it
            // gives Win32_Foo[0].Name and Win32_Foo[1].Name.
            if (wmiProperties.Count == 1)
            {
                return FieldName(field);
            }

            return string.Format(@"{0}[{1}].{2}", propertyName, index, field);
        }

        private string FieldName(string field)
        {
            return string.Format("{0}.{1}", propertyName, field);
        }

        private void BuildFixedResult(IEnumerable<string> wmiFields, string fixedValue)
        {
            foreach(var field in wmiFields)
            {
                // No index appears because there are no instances to number.
                var characteristic = new SingleCharacteristic {Name = FieldName(field), Value = fixedValue};
                result.Add(characteristic);
            }
        }

        /// <summary>
        /// A second call re-runs the query and appends to the same list, so the returned list grows
        /// with each call.
        /// </summary>
        public List<SingleCharacteristic> ToCharacteristics()
        {
            ExecuteQuery();
            
            if(wmiProperties.Count == 0)
            {
                BuildFixedResult(fields, "*No instances");
            }
            else
            {
                BuildResult(fields);
            }

            DisposeWmiPropertiesIfNeeded();
            return result;
        }
    }
}
