/*
 * Runs the same Office conflict check as OfficeConflictValidator, but registers under the
 * migration validator type and superimposes inventories with MayflowerSuperImposer instead of
 * CandySuperImposer.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict
{
    /// <summary>
    /// Validates if there are office conflicts after migration
    /// </summary>
    [Validation(ValidatorType.WarnOnOfficeConflictMigration)]
    public class OfficeConflictMigrationValidator : OfficeConflictValidator
    {
        public OfficeConflictMigrationValidator()
            : this(new ArpToOfficeConverter(), new ValidationMapper())
        {
        }

        /// <summary>
        /// Callers can inject the converter and the mapper, but the superimposer is always
        /// MayflowerSuperImposer.
        /// </summary>
        public OfficeConflictMigrationValidator(IArpToOfficeConverter converter, IValidationMapper validationMapper)
            : base(converter, validationMapper, new MayflowerSuperImposer())
        {
        }
    }
}
