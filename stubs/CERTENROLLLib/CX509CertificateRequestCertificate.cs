// Stand-in for CERTENROLLLib.CX509CertificateRequestCertificate (CertEnroll COM interop, Windows
// only): a self-signed X.509 v3 certificate, built and signed with its private key by BouncyCastle.
// The enrollment context and template are taken and not used: nothing is installed in a store.
using System;
using System.IO;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.X509;

namespace CERTENROLLLib
{
	public class CX509CertificateRequestCertificate
	{
		private CX509PrivateKey privateKey;
		private byte[] encoded;

		public CX500DistinguishedName Subject { get; set; }
		public CX500DistinguishedName Issuer { get; set; }
		public DateTime NotBefore { get; set; }
		public DateTime NotAfter { get; set; }
		public CObjectId HashAlgorithm { get; set; }

		public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey,
			String strTemplateName)
		{
			privateKey = pPrivateKey;
		}

		/// <summary>Builds the certificate and signs it with the private key.</summary>
		public void Encode()
		{
			SecureRandom random = new SecureRandom();
			X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
			generator.SetSubjectDN(Subject.Name);
			generator.SetIssuerDN(Issuer.Name);
			generator.SetNotBefore(NotBefore.ToUniversalTime());
			generator.SetNotAfter(NotAfter.ToUniversalTime());
			generator.SetPublicKey(privateKey.KeyPair.Public);
			Asn1SignatureFactory signer = new Asn1SignatureFactory(HashAlgorithm.AlgorithmName + "WITHRSA",
				privateKey.KeyPair.Private, random);
			encoded = generator.Generate(signer).GetEncoded();
		}

		/// <summary>The encoded certificate, as "-----BEGIN CERTIFICATE-----" Base64.</summary>
		public String get_RawData(EncodingType Encoding)
		{
			StringWriter text = new StringWriter();
			new PemWriter(text).WriteObject(new PemObject("CERTIFICATE", encoded));
			return text.ToString();
		}
	}
}
