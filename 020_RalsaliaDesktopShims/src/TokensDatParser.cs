/*
 * Scans a whole file byte by byte for ASCII XML fragments that begin with an XML declaration
 * followed by a license or license-group element. Each fragment is returned up to and including
 * its closing tag. The static Parse reads the file into a buffer, and the instance Parse walks one
 * shared position through it, testing both headers at each offset and jumping past any fragment it
 * takes.
 */
using System.Text;
using System.Collections.Generic;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
	/// <summary>
	/// Parses a FlexlmLicenseTokens.dat to extract its licenses, delimited with XML.
	/// </summary>
	public class TokensDatParser
	{
		private int tokensPosition = 0;
		private byte[] tokensBuffer;
		private byte[] licenseXmlHeaderBuffer;
		private byte[] groupLicenseXmlHeaderBuffer;
		private byte[] licenseXmlFooterBuffer;
		private byte[] groupLicenseXmlFooterBuffer;
		
		public static string[] Parse(string path)
		{
			TokensDatParser tokensParser = new TokensDatParser(path);
			return tokensParser.Parse();			
		}

		private TokensDatParser(string path)
		{
			ReadFile(path);
			
			licenseXmlHeaderBuffer = Encoding.ASCII.GetBytes(@"<?xml version=""1.0"" encoding=""utf-8""?><r:license");
			groupLicenseXmlHeaderBuffer = Encoding.ASCII.GetBytes(@"<?xml version=""1.0"" encoding=""utf-8""?><rg:licenseGroup");

			licenseXmlFooterBuffer = Encoding.ASCII.GetBytes(@"</r:license>");
			groupLicenseXmlFooterBuffer = Encoding.ASCII.GetBytes(@"</rg:licenseGroup>");
		}
		
		private void ReadFile(string path)
		{
			// The whole file is read at once, and its size is cast to int for the read.
			int tokensFileSize = (int)T.Self.GetWin32FileSystem().GetFileSize(path);
			
			using (IBinaryStreamReader tokensReader = T.Self.CreateBinaryStreamReader(path, Win32Defs.FILE_SHARE.FILE_SHARE_READ))
			{
				tokensBuffer = tokensReader.ReadBytes(tokensFileSize);
			}
			
			tokensPosition = 0;
		}
		
		private string[] Parse()
		{
			List<string> licenses = new List<string>();
			// Each step advances at least one byte, so the position reaches the buffer length
			// exactly and the loop ends.
			while (tokensPosition != tokensBuffer.Length)
			{
				string licenseString = ParseLicense();
				if (licenseString != null)
				{
					licenses.Add(licenseString);
					// ASCII gives one char per byte, so the string length equals the number of
					// bytes consumed.
					tokensPosition += licenseString.Length;
				}
				else
				{
					// Either no header starts here or the header has no closing tag before the
					// end; in both cases move on by one byte.
					tokensPosition++;
				}
			}
			
			return licenses.ToArray();
		}
		
		private string ParseLicense()
		{
			if (StartsWithLicenseXmlHeader())
			{
				return GetLicenseString();
			}
			
			if (StartsWithGroupLicenseXmlHeader())
			{
				return GetGroupLicenseString();
			}
			
			return null;
		}
		
		private bool IsBufferAtPosition(byte[] buffer, int position)
		{
			// The bounds check comes first, so a pattern near the end never reads past the buffer.
			if (position + buffer.Length > tokensBuffer.Length)
			{
				return false;
			}

			for (int i = 0; i < buffer.Length; i++)
			{
				if (tokensBuffer[position + i] != buffer[i])
				{
					return false;
				}
			}
			
			return true;
		}
		
		private bool StartsWithLicenseXmlHeader()
		{
			return IsBufferAtPosition(licenseXmlHeaderBuffer, tokensPosition);
		}

		private bool StartsWithGroupLicenseXmlHeader()
		{
			return IsBufferAtPosition(groupLicenseXmlHeaderBuffer, tokensPosition);
		}

		private string GetLicenseString()
		{
			return GetString(licenseXmlFooterBuffer);
		}
		
		private string GetGroupLicenseString()
		{
			return GetString(groupLicenseXmlFooterBuffer);
		}
		
		private string GetString(byte[] expectedSuffix)
		{
			// The search starts at the header itself, and the first closing tag found ends the
			// fragment; nesting is not tracked.
			for (int i = tokensPosition; i != tokensBuffer.Length; i++)
			{
				if (IsBufferAtPosition(expectedSuffix, i))
				{
					int endPosition = i + expectedSuffix.Length;
					return Encoding.ASCII.GetString(tokensBuffer, tokensPosition, endPosition - tokensPosition);
				}
			}
			
			return null;
		}
	}
}
