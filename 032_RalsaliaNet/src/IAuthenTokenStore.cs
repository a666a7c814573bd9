namespace Ralsalia.Net
{
    /// <summary>
    /// What a client shows a gateway: its id, the account it logs on with, and the token a gateway
    /// handed out on an earlier logon (null when there is none).
    /// </summary>
    public interface IAuthenTokenStore
    {
        string ClientId { get; }

        string UserName { get; }

        string Password { get; }

        byte[] Token { get; set; }

        void SetClientId(string clientId);

        void SetAccount(string userName, string password);
    }
}
