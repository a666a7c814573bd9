// Stand-in for CERTENROLLLib.CX500DistinguishedName (CertEnroll COM interop, Windows only): an X.500
// name parsed by BouncyCastle.
using System;
using Org.BouncyCastle.Asn1.X509;

namespace CERTENROLLLib
{
	public class CX500DistinguishedName
	{
		internal X509Name Name { get; private set; }

		/// <summary>Parses a name such as "CN=host.example.com".</summary>
		public void Encode(String strName, X500NameFlags NameFlags)
		{
			Name = new X509Name(strName);
		}
	}
}
