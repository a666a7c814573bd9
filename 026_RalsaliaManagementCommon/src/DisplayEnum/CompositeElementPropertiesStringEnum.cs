/*
 * Resolves the display label of any ElementProperties value by asking a fixed list of per-area
 * label tables in turn. The tables are created once, when the static field is first initialized.
 * ToString walks them in array order and returns the first non-empty answer, or an empty string
 * when no table knows the property. A new area's table has to be added to this array before this
 * lookup ever consults it.
 */
using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public static class CompositeElementPropertiesStringEnum
    {
        /// <summary>
        /// Array order is lookup priority: if two tables mapped the same property value, the one
        /// listed earlier would supply the label. Because this is a static initializer, each
        /// presenter constructor runs once per application domain. An exception in any of those
        /// constructors fails the type's initialization, and every later call then throws as well.
        /// </summary>
        private static readonly ElementPropertiesStringEnum[] presenters = new ElementPropertiesStringEnum[]
                                                                              {
                                                                                  new DeviceElementPropertiesStringEnum(),
                                                                                  new PolicyElementPropertiesStringEnum(),
                                                                                  new RefPolicyElementPropertiesStringEnum(),
                                                                                  new CvdElementPropertiesStringEnum(),
                                                                                  new EventElementPropertiesStringEnum(),
                                                                                  new AuditEventElementPropertiesStringEnum(),
                                                                                  new GroupElementPropertiesStringEnum(),
                                                                                  new BaseImageElementPropertiesStringEnum(),
                                                                                  new TaskElementPropertiesStringEnum(),
                                                                                  new CollectionElementPropertiesStringEnum(),
                                                                                  new TransactionElementPropertiesStringEnum(),
                                                                                  new BiRulesDetailsElementPropertiesStringEnum(),
                                                                                  new AssignmentElementPropertiesStringEnum(),
                                                                                  new ServerElementPropertiesStringEnum(),
                                                                                  new VolumeElementPropertiesStringEnum(),
                                                                                  new ReportElementPropertiesStringEnum (),
                                                                                  new DriverElementPropertiesStringEnum (),
                                                                                  new ProfileElementPropertiesStringEnum (),
                                                                                  new GatewayServerElementPropertiesStringEnum(),
                                                                                  new RvmInstanceElementPropertiesStringEnum(),
                                                                                  new RvmRestrictionElementPropertiesStringEnum(),
                                                                                  new RvmEntitlementElementPropertiesStringEnum(),
                                                                                  new RvmSourceVmElementPropertiesStringEnum(),
                                                                                  new ManagementServerNodeStringEnum(),
                                                                                  new AlarmElementPropertiesStringEnum(),
                                                                                  new LayerGroupElementPropertiesStringEnum()
                                                                              };

        public static string ToString(ElementProperties property)
        {
            // This is a linear scan over all 26 tables, repeated on every call with no cache of
            // earlier results.
            foreach (ElementPropertiesStringEnum presenter in presenters)
            {
                // The enum is cast to int because every listed table is keyed by int. A null or
                // empty result counts as a miss and the scan moves on to the next table.
                var value = presenter.ToString((int) property);

                if (!String.IsNullOrEmpty(value))
                    return value;
            }

            // Reached only when no table produced text. Callers get an empty string, never null,
            // so they can't tell an unmapped property from one whose label is empty.
            return "";
        }
    }
}
