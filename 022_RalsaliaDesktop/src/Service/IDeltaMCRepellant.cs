/*
 * Declares parameterless hooks to set and cancel a pending boot validation timer, handle
 * validation, and check system changes.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IDeltaMCRepellant
    {
        void SetPendingBootValidationsTimer();
        void CheckForSeriousSystemChanges();
        void OnPendingBootValidation();
        void CancelValidationTimer();
    }
}
