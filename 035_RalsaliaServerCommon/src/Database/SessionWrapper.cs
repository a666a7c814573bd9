using System.Collections.Generic;
using NHibernate;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// What the storage keeps for one user of the database across the sessions it opens: the
    /// recent events, so a repeated event is merged into the stored one instead of added again.
    /// </summary>
    public class UserSession
    {
        public IDictionary<Event, Event> EventCache { get; set; }
    }

    /// <summary>
    /// An NHibernate session as the storage hands it to the storage operations: every call goes to
    /// the inner session, and UserSession carries the caller's cached state.
    /// </summary>
    public class SessionWrapper : ISession
    {
        private readonly ISession inner;

        public SessionWrapper(ISession inner, UserSession userSession)
        {
            this.inner = inner;
            UserSession = userSession;
        }

        public ISession InnerSession
        {
            get { return inner; }
        }

        public UserSession UserSession { get; private set; }

        public global::NHibernate.FlushMode FlushMode { get { return inner.FlushMode; } set { inner.FlushMode = value; } }
        public global::NHibernate.CacheMode CacheMode { get { return inner.CacheMode; } set { inner.CacheMode = value; } }
        public global::NHibernate.ISessionFactory SessionFactory { get { return inner.SessionFactory; } }
        public global::System.Data.Common.DbConnection Connection { get { return inner.Connection; } }
        public bool IsOpen { get { return inner.IsOpen; } }
        public bool IsConnected { get { return inner.IsConnected; } }
        public bool DefaultReadOnly { get { return inner.DefaultReadOnly; } set { inner.DefaultReadOnly = value; } }
        public global::NHibernate.ITransaction Transaction { get { return inner.Transaction; } }
        public global::NHibernate.Stat.ISessionStatistics Statistics { get { return inner.Statistics; } }
        public global::System.Threading.Tasks.Task FlushAsync(global::System.Threading.CancellationToken cancellationToken = default) { return inner.FlushAsync(cancellationToken); }
        public global::System.Threading.Tasks.Task<bool> IsDirtyAsync(global::System.Threading.CancellationToken cancellationToken = default) { return inner.IsDirtyAsync(cancellationToken); }
        public global::System.Threading.Tasks.Task EvictAsync(object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.EvictAsync(obj, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> LoadAsync(global::System.Type theType, object id, global::NHibernate.LockMode lockMode, global::System.Threading.CancellationToken cancellationToken = default) { return inner.LoadAsync(theType, id, lockMode, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> LoadAsync(string entityName, object id, global::NHibernate.LockMode lockMode, global::System.Threading.CancellationToken cancellationToken = default) { return inner.LoadAsync(entityName, id, lockMode, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> LoadAsync(global::System.Type theType, object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.LoadAsync(theType, id, cancellationToken); }
        public global::System.Threading.Tasks.Task<T> LoadAsync<T>(object id, global::NHibernate.LockMode lockMode, global::System.Threading.CancellationToken cancellationToken = default) { return inner.LoadAsync<T>(id, lockMode, cancellationToken); }
        public global::System.Threading.Tasks.Task<T> LoadAsync<T>(object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.LoadAsync<T>(id, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> LoadAsync(string entityName, object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.LoadAsync(entityName, id, cancellationToken); }
        public global::System.Threading.Tasks.Task LoadAsync(object obj, object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.LoadAsync(obj, id, cancellationToken); }
        public global::System.Threading.Tasks.Task ReplicateAsync(object obj, global::NHibernate.ReplicationMode replicationMode, global::System.Threading.CancellationToken cancellationToken = default) { return inner.ReplicateAsync(obj, replicationMode, cancellationToken); }
        public global::System.Threading.Tasks.Task ReplicateAsync(string entityName, object obj, global::NHibernate.ReplicationMode replicationMode, global::System.Threading.CancellationToken cancellationToken = default) { return inner.ReplicateAsync(entityName, obj, replicationMode, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> SaveAsync(object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.SaveAsync(obj, cancellationToken); }
        public global::System.Threading.Tasks.Task SaveAsync(object obj, object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.SaveAsync(obj, id, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> SaveAsync(string entityName, object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.SaveAsync(entityName, obj, cancellationToken); }
        public global::System.Threading.Tasks.Task SaveAsync(string entityName, object obj, object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.SaveAsync(entityName, obj, id, cancellationToken); }
        public global::System.Threading.Tasks.Task SaveOrUpdateAsync(object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.SaveOrUpdateAsync(obj, cancellationToken); }
        public global::System.Threading.Tasks.Task SaveOrUpdateAsync(string entityName, object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.SaveOrUpdateAsync(entityName, obj, cancellationToken); }
        public global::System.Threading.Tasks.Task SaveOrUpdateAsync(string entityName, object obj, object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.SaveOrUpdateAsync(entityName, obj, id, cancellationToken); }
        public global::System.Threading.Tasks.Task UpdateAsync(object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.UpdateAsync(obj, cancellationToken); }
        public global::System.Threading.Tasks.Task UpdateAsync(object obj, object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.UpdateAsync(obj, id, cancellationToken); }
        public global::System.Threading.Tasks.Task UpdateAsync(string entityName, object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.UpdateAsync(entityName, obj, cancellationToken); }
        public global::System.Threading.Tasks.Task UpdateAsync(string entityName, object obj, object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.UpdateAsync(entityName, obj, id, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> MergeAsync(object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.MergeAsync(obj, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> MergeAsync(string entityName, object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.MergeAsync(entityName, obj, cancellationToken); }
        public global::System.Threading.Tasks.Task<T> MergeAsync<T>(T entity, global::System.Threading.CancellationToken cancellationToken = default) where T : class { return inner.MergeAsync<T>(entity, cancellationToken); }
        public global::System.Threading.Tasks.Task<T> MergeAsync<T>(string entityName, T entity, global::System.Threading.CancellationToken cancellationToken = default) where T : class { return inner.MergeAsync<T>(entityName, entity, cancellationToken); }
        public global::System.Threading.Tasks.Task PersistAsync(object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.PersistAsync(obj, cancellationToken); }
        public global::System.Threading.Tasks.Task PersistAsync(string entityName, object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.PersistAsync(entityName, obj, cancellationToken); }
        public global::System.Threading.Tasks.Task DeleteAsync(object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.DeleteAsync(obj, cancellationToken); }
        public global::System.Threading.Tasks.Task DeleteAsync(string entityName, object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.DeleteAsync(entityName, obj, cancellationToken); }
        public global::System.Threading.Tasks.Task<int> DeleteAsync(string query, global::System.Threading.CancellationToken cancellationToken = default) { return inner.DeleteAsync(query, cancellationToken); }
        public global::System.Threading.Tasks.Task<int> DeleteAsync(string query, object value, global::NHibernate.Type.IType type, global::System.Threading.CancellationToken cancellationToken = default) { return inner.DeleteAsync(query, value, type, cancellationToken); }
        public global::System.Threading.Tasks.Task<int> DeleteAsync(string query, object[] values, global::NHibernate.Type.IType[] types, global::System.Threading.CancellationToken cancellationToken = default) { return inner.DeleteAsync(query, values, types, cancellationToken); }
        public global::System.Threading.Tasks.Task LockAsync(object obj, global::NHibernate.LockMode lockMode, global::System.Threading.CancellationToken cancellationToken = default) { return inner.LockAsync(obj, lockMode, cancellationToken); }
        public global::System.Threading.Tasks.Task LockAsync(string entityName, object obj, global::NHibernate.LockMode lockMode, global::System.Threading.CancellationToken cancellationToken = default) { return inner.LockAsync(entityName, obj, lockMode, cancellationToken); }
        public global::System.Threading.Tasks.Task RefreshAsync(object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.RefreshAsync(obj, cancellationToken); }
        public global::System.Threading.Tasks.Task RefreshAsync(object obj, global::NHibernate.LockMode lockMode, global::System.Threading.CancellationToken cancellationToken = default) { return inner.RefreshAsync(obj, lockMode, cancellationToken); }
        public global::System.Threading.Tasks.Task<global::NHibernate.IQuery> CreateFilterAsync(object collection, string queryString, global::System.Threading.CancellationToken cancellationToken = default) { return inner.CreateFilterAsync(collection, queryString, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> GetAsync(global::System.Type clazz, object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.GetAsync(clazz, id, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> GetAsync(global::System.Type clazz, object id, global::NHibernate.LockMode lockMode, global::System.Threading.CancellationToken cancellationToken = default) { return inner.GetAsync(clazz, id, lockMode, cancellationToken); }
        public global::System.Threading.Tasks.Task<object> GetAsync(string entityName, object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.GetAsync(entityName, id, cancellationToken); }
        public global::System.Threading.Tasks.Task<T> GetAsync<T>(object id, global::System.Threading.CancellationToken cancellationToken = default) { return inner.GetAsync<T>(id, cancellationToken); }
        public global::System.Threading.Tasks.Task<T> GetAsync<T>(object id, global::NHibernate.LockMode lockMode, global::System.Threading.CancellationToken cancellationToken = default) { return inner.GetAsync<T>(id, lockMode, cancellationToken); }
        public global::System.Threading.Tasks.Task<string> GetEntityNameAsync(object obj, global::System.Threading.CancellationToken cancellationToken = default) { return inner.GetEntityNameAsync(obj, cancellationToken); }
        public global::NHibernate.ISharedSessionBuilder SessionWithOptions() { return inner.SessionWithOptions(); }
        public void Flush() { inner.Flush(); }
        public global::System.Data.Common.DbConnection Disconnect() { return inner.Disconnect(); }
        public void Reconnect() { inner.Reconnect(); }
        public void Reconnect(global::System.Data.Common.DbConnection connection) { inner.Reconnect(connection); }
        public global::System.Data.Common.DbConnection Close() { return inner.Close(); }
        public void CancelQuery() { inner.CancelQuery(); }
        public bool IsDirty() { return inner.IsDirty(); }
        public bool IsReadOnly(object entityOrProxy) { return inner.IsReadOnly(entityOrProxy); }
        public void SetReadOnly(object entityOrProxy, bool readOnly) { inner.SetReadOnly(entityOrProxy, readOnly); }
        public object GetIdentifier(object obj) { return inner.GetIdentifier(obj); }
        public bool Contains(object obj) { return inner.Contains(obj); }
        public void Evict(object obj) { inner.Evict(obj); }
        public object Load(global::System.Type theType, object id, global::NHibernate.LockMode lockMode) { return inner.Load(theType, id, lockMode); }
        public object Load(string entityName, object id, global::NHibernate.LockMode lockMode) { return inner.Load(entityName, id, lockMode); }
        public object Load(global::System.Type theType, object id) { return inner.Load(theType, id); }
        public T Load<T>(object id, global::NHibernate.LockMode lockMode) { return inner.Load<T>(id, lockMode); }
        public T Load<T>(object id) { return inner.Load<T>(id); }
        public object Load(string entityName, object id) { return inner.Load(entityName, id); }
        public void Load(object obj, object id) { inner.Load(obj, id); }
        public void Replicate(object obj, global::NHibernate.ReplicationMode replicationMode) { inner.Replicate(obj, replicationMode); }
        public void Replicate(string entityName, object obj, global::NHibernate.ReplicationMode replicationMode) { inner.Replicate(entityName, obj, replicationMode); }
        public object Save(object obj) { return inner.Save(obj); }
        public void Save(object obj, object id) { inner.Save(obj, id); }
        public object Save(string entityName, object obj) { return inner.Save(entityName, obj); }
        public void Save(string entityName, object obj, object id) { inner.Save(entityName, obj, id); }
        public void SaveOrUpdate(object obj) { inner.SaveOrUpdate(obj); }
        public void SaveOrUpdate(string entityName, object obj) { inner.SaveOrUpdate(entityName, obj); }
        public void SaveOrUpdate(string entityName, object obj, object id) { inner.SaveOrUpdate(entityName, obj, id); }
        public void Update(object obj) { inner.Update(obj); }
        public void Update(object obj, object id) { inner.Update(obj, id); }
        public void Update(string entityName, object obj) { inner.Update(entityName, obj); }
        public void Update(string entityName, object obj, object id) { inner.Update(entityName, obj, id); }
        public object Merge(object obj) { return inner.Merge(obj); }
        public object Merge(string entityName, object obj) { return inner.Merge(entityName, obj); }
        public T Merge<T>(T entity) where T : class { return inner.Merge<T>(entity); }
        public T Merge<T>(string entityName, T entity) where T : class { return inner.Merge<T>(entityName, entity); }
        public void Persist(object obj) { inner.Persist(obj); }
        public void Persist(string entityName, object obj) { inner.Persist(entityName, obj); }
        public void Delete(object obj) { inner.Delete(obj); }
        public void Delete(string entityName, object obj) { inner.Delete(entityName, obj); }
        public int Delete(string query) { return inner.Delete(query); }
        public int Delete(string query, object value, global::NHibernate.Type.IType type) { return inner.Delete(query, value, type); }
        public int Delete(string query, object[] values, global::NHibernate.Type.IType[] types) { return inner.Delete(query, values, types); }
        public void Lock(object obj, global::NHibernate.LockMode lockMode) { inner.Lock(obj, lockMode); }
        public void Lock(string entityName, object obj, global::NHibernate.LockMode lockMode) { inner.Lock(entityName, obj, lockMode); }
        public void Refresh(object obj) { inner.Refresh(obj); }
        public void Refresh(object obj, global::NHibernate.LockMode lockMode) { inner.Refresh(obj, lockMode); }
        public global::NHibernate.LockMode GetCurrentLockMode(object obj) { return inner.GetCurrentLockMode(obj); }
        public global::NHibernate.ITransaction BeginTransaction() { return inner.BeginTransaction(); }
        public global::NHibernate.ITransaction BeginTransaction(global::System.Data.IsolationLevel isolationLevel) { return inner.BeginTransaction(isolationLevel); }
        public void JoinTransaction() { inner.JoinTransaction(); }
        public global::NHibernate.ICriteria CreateCriteria<T>() where T : class { return inner.CreateCriteria<T>(); }
        public global::NHibernate.ICriteria CreateCriteria<T>(string alias) where T : class { return inner.CreateCriteria<T>(alias); }
        public global::NHibernate.ICriteria CreateCriteria(global::System.Type persistentClass) { return inner.CreateCriteria(persistentClass); }
        public global::NHibernate.ICriteria CreateCriteria(global::System.Type persistentClass, string alias) { return inner.CreateCriteria(persistentClass, alias); }
        public global::NHibernate.ICriteria CreateCriteria(string entityName) { return inner.CreateCriteria(entityName); }
        public global::NHibernate.ICriteria CreateCriteria(string entityName, string alias) { return inner.CreateCriteria(entityName, alias); }
        public global::NHibernate.IQueryOver<T, T> QueryOver<T>() where T : class { return inner.QueryOver<T>(); }
        public global::NHibernate.IQueryOver<T, T> QueryOver<T>(global::System.Linq.Expressions.Expression<global::System.Func<T>> alias) where T : class { return inner.QueryOver<T>(alias); }
        public global::NHibernate.IQueryOver<T, T> QueryOver<T>(string entityName) where T : class { return inner.QueryOver<T>(entityName); }
        public global::NHibernate.IQueryOver<T, T> QueryOver<T>(string entityName, global::System.Linq.Expressions.Expression<global::System.Func<T>> alias) where T : class { return inner.QueryOver<T>(entityName, alias); }
        public global::NHibernate.IQuery CreateQuery(string queryString) { return inner.CreateQuery(queryString); }
        public global::NHibernate.IQuery CreateFilter(object collection, string queryString) { return inner.CreateFilter(collection, queryString); }
        public global::NHibernate.IQuery GetNamedQuery(string queryName) { return inner.GetNamedQuery(queryName); }
        public global::NHibernate.ISQLQuery CreateSQLQuery(string queryString) { return inner.CreateSQLQuery(queryString); }
        public void Clear() { inner.Clear(); }
        public object Get(global::System.Type clazz, object id) { return inner.Get(clazz, id); }
        public object Get(global::System.Type clazz, object id, global::NHibernate.LockMode lockMode) { return inner.Get(clazz, id, lockMode); }
        public object Get(string entityName, object id) { return inner.Get(entityName, id); }
        public T Get<T>(object id) { return inner.Get<T>(id); }
        public T Get<T>(object id, global::NHibernate.LockMode lockMode) { return inner.Get<T>(id, lockMode); }
        public string GetEntityName(object obj) { return inner.GetEntityName(obj); }
        public global::NHibernate.IFilter EnableFilter(string filterName) { return inner.EnableFilter(filterName); }
        public global::NHibernate.IFilter GetEnabledFilter(string filterName) { return inner.GetEnabledFilter(filterName); }
        public void DisableFilter(string filterName) { inner.DisableFilter(filterName); }
        public global::NHibernate.IMultiQuery CreateMultiQuery() { return inner.CreateMultiQuery(); }
        public global::NHibernate.ISession SetBatchSize(int batchSize) { return inner.SetBatchSize(batchSize); }
        public global::NHibernate.Engine.ISessionImplementor GetSessionImplementation() { return inner.GetSessionImplementation(); }
        public global::NHibernate.IMultiCriteria CreateMultiCriteria() { return inner.CreateMultiCriteria(); }
        public global::NHibernate.ISession GetSession(global::NHibernate.EntityMode entityMode) { return inner.GetSession(entityMode); }
        public global::System.Linq.IQueryable<T> Query<T>() { return inner.Query<T>(); }
        public global::System.Linq.IQueryable<T> Query<T>(string entityName) { return inner.Query<T>(entityName); }
        public void Dispose() { inner.Dispose(); }
    }
}
