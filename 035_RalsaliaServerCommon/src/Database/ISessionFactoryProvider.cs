/*
 * Supplies the NHibernate session factory from which sessions are opened.
 */
using NHibernate;

namespace Ralsalia.Server.Common.Database
{
    public interface ISessionFactoryProvider
    {
        ISessionFactory GetSessionFactory();
    }
}
