using System;
using System.IO;
using Org.BouncyCastle.X509;
using Web.Tools;
using Xunit;

namespace Web.Tools.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void HelpOrNoArguments_PrintsUsage()
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				Assert.Equal(0, Program.Main(new[] { "-h" }));
				Assert.Equal(0, Program.Main(new String[0]));
			}
			finally
			{
				Console.SetOut(console);
			}
			String usage = "Usage: web.Tools SelfSignedCertificateGenerator [filename] [Server FQDN]";
			Assert.Equal(2, output.ToString().Split(new[] { usage }, StringSplitOptions.None).Length - 1);
		}

		[Fact]
		public void UnknownTool_Returns2()
		{
			Assert.Equal(2, Program.Main(new[] { "NoSuchTool", "x" }));
		}

		[Fact]
		public void ToolThatThrows_Returns1()
		{
			String missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "server.cer");
			Assert.Equal(1, Program.Main(new[] { "SelfSignedCertificateGenerator", missing, "web.example.com" }));
		}

		[Fact]
		public void Generator_ExportsSelfSignedCertificateForTheGivenName()
		{
			X509Certificate certificate = Generate("web.example.com");

			Assert.Equal("CN=web.example.com", certificate.SubjectDN.ToString());
			Assert.Equal("CN=web.example.com", certificate.IssuerDN.ToString());
			certificate.Verify(certificate.GetPublicKey());
			Assert.True(certificate.IsValidNow);
		}

		[Fact]
		public void Generator_WithoutName_UsesThisMachinesName()
		{
			X509Certificate certificate = Generate(null);

			Assert.StartsWith("CN=" + Environment.MachineName, certificate.SubjectDN.ToString(), StringComparison.OrdinalIgnoreCase);
		}

		private static X509Certificate Generate(String fqdn)
		{
			String file = Path.GetTempFileName();
			try
			{
				String[] args = fqdn == null
					? new[] { "SelfSignedCertificateGenerator", file }
					: new[] { "SelfSignedCertificateGenerator", file, fqdn };
				Assert.Equal(0, Program.Main(args));
				return new X509CertificateParser().ReadCertificate(File.ReadAllBytes(file));
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
