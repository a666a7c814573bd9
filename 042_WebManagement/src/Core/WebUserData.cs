namespace Web.Management.Core
{
	/// <summary>
	/// Identity of a user session.
	/// </summary>
	public class WebUserData
	{
		/// <summary>
		/// The identity token.
		/// </summary>
		public string Token { get; private set; }

		/// <summary>
		/// Username.
		/// </summary>
		public string UserName { get; private set; }

		/// <summary>
		/// User roles.
		/// </summary>
		public WebUserRole[] Roles { get; private set; }

		/// <summary>
		/// Constructs a new WebUserData based on the given values.
		/// </summary>
		/// <param name="token">Identity token.</param>
		/// <param name="userName">Username.</param>
		/// <param name="roles">User roles.</param>
		public WebUserData(string token, string userName, WebUserRole[] roles)
		{
			// Values are stored as given; the roles array is not copied.
			Token = token;
			UserName = userName;
			Roles = roles;
		}
	}
}
