using System;
using System.IO;
using System.Net;
using CERTENROLLLib;

namespace Web.Tools
{
	/// <summary>
	/// Creates a self-signed certificate for a server FQDN (this machine's when none is given) and
	/// exports it, Base64 with header, to a file. Run through Program:
	/// web.Tools SelfSignedCertificateGenerator [filename] [Server FQDN]
	/// </summary>
	public class SelfSignedCertificateGenerator
	{
		public static int Main(String[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("Usage: web.Tools SelfSignedCertificateGenerator [filename] [Server FQDN]");
				return 1;
			}
			String fileName = args[0];
			String fqdn = args.Length > 1 ? args[1] : Dns.GetHostEntry(Dns.GetHostName()).HostName;

			CX500DistinguishedName name = new CX500DistinguishedName();
			name.Encode("CN=" + fqdn, X500NameFlags.XCN_CERT_NAME_STR_NONE);

			CX509PrivateKey privateKey = new CX509PrivateKey();
			privateKey.Length = 2048;
			privateKey.Create();

			CObjectId hashAlgorithm = new CObjectId();
			hashAlgorithm.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
				ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY, AlgorithmFlags.AlgorithmFlagsNone, "SHA256");

			CX509CertificateRequestCertificate certificate = new CX509CertificateRequestCertificate();
			certificate.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, privateKey, "");
			certificate.Subject = name;
			certificate.Issuer = name;
			certificate.NotBefore = DateTime.Now;
			certificate.NotAfter = certificate.NotBefore.AddYears(1);
			certificate.HashAlgorithm = hashAlgorithm;
			certificate.Encode();

			File.WriteAllText(fileName, certificate.get_RawData(EncodingType.XCN_CRYPT_STRING_BASE64HEADER));
			Console.WriteLine("Certificate for " + fqdn + " exported to " + fileName);
			return 0;
		}
	}
}
