/*
 * Holds the settings for collecting one system report (its kind, where it goes, and the remote
 * address and credentials) and gives it value equality. Two instances are equal when all five
 * properties match, and GetHashCode mixes the same five values, so equal instances hash alike.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
	[Serializable]
	public class SysreportCollectionInfo
	{
	    public SysreportType SysreportType { get; set; }
	    public SysreportDestinationType Destination { get; set; }
	    public string RemoteAddress { get; set; }
	    public string UserName { get; set; }
	    public string Password { get; set; }

	    public SysreportCollectionInfo(SysreportType sysreportType, SysreportDestinationType destination, string remoteAddress, string userName, string password)
	    {
	        SysreportType = sysreportType;
	        Destination = destination;
	        RemoteAddress = remoteAddress;
	        UserName = userName;
	        Password = password;
	    }

	    /// <summary>
	    /// Compares all five properties; the static object.Equals treats two null strings as equal
	    /// and a null against a non-null as unequal.
	    /// </summary>
	    public bool Equals(SysreportCollectionInfo other)
	    {
	        if (ReferenceEquals(null, other))
	        {
	            return false;
	        }
	        if (ReferenceEquals(this, other))
	        {
	            return true;
	        }
	        return Equals(other.SysreportType, SysreportType) && Equals(other.Destination, Destination) &&
	               Equals(other.RemoteAddress, RemoteAddress) && Equals(other.Password, Password) && Equals(other.UserName, UserName);
	    }

	    public override bool Equals(object obj)
	    {
	        if (ReferenceEquals(null, obj))
	        {
	            return false;
	        }
	        if (ReferenceEquals(this, obj))
	        {
	            return true;
	        }
	        // Requires the exact type, so an instance of a derived class never equals a base
	        // instance even when every property matches.
	        if (obj.GetType() != typeof (SysreportCollectionInfo))
	        {
	            return false;
	        }
	        return Equals((SysreportCollectionInfo)obj);
	    }

	    public override int GetHashCode()
	    {
	        // Each step multiplies the running hash by 397 and XORs in the next value, letting
	        // overflow wrap, and a null string contributes 0. Every property is settable, so
	        // changing one changes the hash.
	        unchecked
	        {
	            int result = SysreportType.GetHashCode();
	            result = (result*397) ^ Destination.GetHashCode();
	            result = (result*397) ^ (RemoteAddress != null ? RemoteAddress.GetHashCode() : 0);
	            result = (result*397) ^ (Password != null ? Password.GetHashCode() : 0);
	            result = (result*397) ^ (UserName != null ? UserName.GetHashCode() : 0);
	            return result;
	        }
	    }
	}
}
