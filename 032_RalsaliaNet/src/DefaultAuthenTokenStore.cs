namespace Ralsalia.Net
{
    /// <summary>
    /// Keeps the client id, account and token in memory only.
    /// </summary>
    public class DefaultAuthenTokenStore : IAuthenTokenStore
    {
        public string ClientId { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public virtual byte[] Token { get; set; }

        public void SetClientId(string clientId)
        {
            ClientId = clientId;
        }

        public void SetAccount(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }
    }
}
