// Stand-in for the enums of the CERTENROLLLib COM interop library (Windows certificate enrollment,
// CertEnroll), which can't be had here: only the values web.Tools uses, with the Windows numbers.
namespace CERTENROLLLib
{
	public enum X500NameFlags
	{
		XCN_CERT_NAME_STR_NONE = 0,
	}

	public enum ObjectIdGroupId
	{
		XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1,
	}

	public enum ObjectIdPublicKeyFlags
	{
		XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0,
	}

	public enum AlgorithmFlags
	{
		AlgorithmFlagsNone = 0,
	}

	public enum X509CertificateEnrollmentContext
	{
		ContextMachine = 2,
	}

	public enum EncodingType
	{
		XCN_CRYPT_STRING_BASE64HEADER = 0,
	}
}
