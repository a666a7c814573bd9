// Stand-in for CERTENROLLLib.CObjectId (CertEnroll COM interop, Windows only): here it only names a
// hash algorithm, which CX509CertificateRequestCertificate hands on to BouncyCastle.
using System;

namespace CERTENROLLLib
{
	public class CObjectId
	{
		internal String AlgorithmName { get; private set; }

		public void InitializeFromAlgorithmName(ObjectIdGroupId GroupId, ObjectIdPublicKeyFlags KeyFlags,
			AlgorithmFlags AlgFlags, String strAlgorithmName)
		{
			AlgorithmName = strAlgorithmName;
		}
	}
}
