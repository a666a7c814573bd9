/*
 * Marks IWebEnv fields that should receive the environment object picked by a process-wide
 * setting. EnvironmentType keeps only its first assignment. SetIWebEnvField scans a type's public
 * IWebEnv fields, and for each one carrying this attribute it stores RealWebEnv.Instance or
 * TestWebEnv.Instance according to that setting, or null for any other value. The Type object is
 * passed as the SetValue target, and reflection ignores the target for static fields.
 */
using System;
using System.Linq;
using System.Reflection;

using Web.Common.WebEnv;
using Web.Common.WebEnv.Test;

namespace Web.Management.Core.Filters
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class UserEnvironemntAttribute : Attribute
    {
        private static EnvironmentTypes CurrentEnvType;
        private static bool EnvTypeAssigned = false;
        public static EnvironmentTypes EnvironmentType 
        {
            get { return CurrentEnvType; }
            set 
            {
                // The first assignment wins and any later one is dropped without error. Until a
                // value is assigned, CurrentEnvType holds the enum's default value.
                if (!EnvTypeAssigned)
                {
                    EnvTypeAssigned = true;
                    CurrentEnvType = value;
                }
            }
        }
        
        public IWebEnv GetEnvironmentObject()
        {
            switch (CurrentEnvType)
            {
                case EnvironmentTypes.Real:
                    return RealWebEnv.Instance;
                case EnvironmentTypes.Test:
                    return TestWebEnv.Instance;
                default:
                    // An environment value that is neither Real nor Test gives null, and that null
                    // is what SetIWebEnvField stores in the field.
                    return null;
            }
        }

        public static void SetIWebEnvField(Type classType)
        {
            var atType = typeof(UserEnvironemntAttribute);
            var fieldType = typeof(IWebEnv);
            FieldInfo[] fields = classType.GetFields().Where(x => x.FieldType == fieldType).ToArray();
            foreach (var field in fields)
            {
                var attrs = field.GetCustomAttributes(atType, false);
                if (attrs != null && attrs.Length > 0)
                {
                    var attr = (UserEnvironemntAttribute)attrs[0];
                    var objVal = attr.GetEnvironmentObject();
                    field.SetValue(classType, objVal);
                }
            }
        }
    }
}
