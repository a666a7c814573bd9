/*
 * Keeps a copy of a registry value in the same key, under the value name with ".MirageBackup"
 * appended, and puts it back later. When the value is missing, the copy is a string marker, so
 * Restore deletes the value instead of rewriting it.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;


namespace Ralsalia.Desktop.Common
{
	public class RegistryValueBackup
	{
		private const string MirageBackup = ".MirageBackup";
		private const string MirageBackupValueDidNotExist = "MirageBackupValueDidNotExist";

	    private static readonly ILogger logger = LogFactory.GetLogger(typeof(RegistryValueBackup));

        public static void Backup( IRegistryKeyValueEditor key, string valueName)
		{
			// The value read here is renamed and written back, so the original stays untouched
			// next to its copy.
			var myValue = key.GetValue(valueName); 	
			if(myValue == null)
			{
                RememberThatValueDidNotExist(key, valueName);
			}
			else
			{
				myValue.name = MirageBackupValueName(myValue.name);
				logger.TraceFormat("Backing up value:{0}", myValue);
				key.SetValue(myValue);				
			}
		}

		private static string MirageBackupValueName( string valueName)
		{
			return valueName + MirageBackup;
		}

		private static void RememberThatValueDidNotExist( IRegistryKeyValueEditor key, string valueName)
		{
            var value = NativeRegistryValue.FromString(MirageBackupValueName(valueName), MirageBackupValueDidNotExist);
			key.SetValue(value);
		}

		/// <summary>
		/// Without a backup nothing changes. After a restore, the backup value is removed in both
		/// branches.
		/// </summary>
		public static void Restore(IRegistryKeyValueEditor key, string valueName)
		{
			var myValueBackupName = MirageBackupValueName(valueName);
			var myValue = key.GetValue(myValueBackupName); 
            if (myValue == null)
            {
                logger.TraceFormat("Restore called, but backup value for {0} does not exist. Doing nothing.", valueName);
                return;
            }

			if(IsValueContentIndicatesValueDidntExist(myValue))
			{
				logger.TraceFormat("Restore: Value {0} didn't exist, removing current", valueName);
				DeleteOriginalAndBackupValues(key, valueName, myValueBackupName);
			}
			else
			{
				// Renaming the backup object back lets SetValue overwrite the live value with the
				// saved data and type.
				myValue.name = valueName;

				logger.TraceFormat("Restoring value {0}", myValue);
				key.SetValue(myValue);
				key.DeleteValue(myValueBackupName);
			}
	    }
		
        private static void DeleteOriginalAndBackupValues(IRegistryKeyValueEditor key, string valueName, string backupValueName)
		{
			logger.TraceFormat("Original value didn't exist, deleting it.");
			key.DeleteValue(valueName);
            key.DeleteValue(backupValueName);
        }
		
        /// <summary>
        /// Only REG_SZ backups are compared with the marker text; a backup of any other type is
        /// treated as a real saved value.
        /// </summary>
        private static bool IsValueContentIndicatesValueDidntExist( NativeRegistryValue value)
		{
			if(value.type != Constants.REG_SZ)
			{
				return false;
			}

            var realValue = NativeRegistryValue.AsString(value);
            return (realValue.Equals(MirageBackupValueDidNotExist));
		}
	}
}
