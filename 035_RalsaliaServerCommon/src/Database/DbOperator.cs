/*
 * Lists three comparison operators for database queries: Eq, Le, Gt.
 */
namespace Ralsalia.Server.Common.Database {
    public enum DbOperator {
        Eq,
        Le,
        Gt
    }
}
