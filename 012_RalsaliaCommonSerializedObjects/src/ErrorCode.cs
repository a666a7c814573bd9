/*
 * Lists operation result codes, with Success at 0 as the default value.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum ErrorCode
    {
        Success,
        Duplicated,
        UnknownReason,
        WrongConfiguration,
        JobNotFound
    }
}
