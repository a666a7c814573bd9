using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Moq;
using Ralsalia.Agent.Tests;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;
using Ralsalia.Server.Common.Management.Server.Services;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.MongoServices;
using Ralsalia.Server.Common.Volumes;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    /// <summary>
    /// The rules of the management server's validations and services, as its provider builds them
    /// over the server's environment, around the calls they make to hosts this machine lacks (SMTP,
    /// domain controllers, reporting server, MongoDB).
    /// </summary>
    public class ManagementModulesTests : IDisposable
    {
        private readonly SqliteDatabase sqlite = new SqliteDatabase();
        private readonly DiskFileSystem disk = new DiskFileSystem();
        private readonly WorkTaskTests.TestEnvironment environment;
        private readonly ManagementEnvironmentProvider provider;

        public ManagementModulesTests()
        {
            environment = new WorkTaskTests.TestEnvironment(sqlite.Environment, null);
            environment.InitGlobalFileSystems(disk, disk);
            provider = new ManagementEnvironmentProvider(environment, null);
        }

        public void Dispose()
        {
            disk.Dispose();
            sqlite.Dispose();
        }

        private static MachineInventory Inventory(params AddRemoveProgram[] programs)
        {
            return new MachineInventory { AddRemovePrograms = programs };
        }

        private static AddRemoveProgram Office(string name, bool x64)
        {
            return new AddRemoveProgram { DisplayName = name, ProductId = GuidTransformer.TransformFromGuid(x64 ? "{90160000-0011-0000-1000-0000000FF1CE}" : "{90160000-0011-0000-0000-0000000FF1CE}") };
        }

        private static ValidationDataInfo Layers(MachineInventory machine, MachineInventory layer)
        {
            var info = new ValidationDataInfo { CvdMachineInventory = machine };
            info.DesiredAppLayersCvdObjects[typeof(MachineInventory)] = new List<object> { layer };
            return info;
        }

        [Fact]
        public void OfficeOfAnotherBitnessOrStreamedOfficeInTheNewLayersBlocksTheAssignment()
        {
            IList<ISpecificValidator> validators = provider.GetValidationSmith().ForgeSpecificValidators(new[] { ValidatorType.BlockOnOfficeBitnessConflict, ValidatorType.BlockOnUnsupportedOfficeDelivery });
            var bitness = (OfficeBitnessConflictValidator)validators[0];
            var delivery = (OfficeDeliveryUnsupportedValidator)validators[1];
            var streamed = new AddRemoveProgram { DisplayName = "Office 365", ParentKeyName = "O365ProPlusRetail - en-us", Publisher = "Microsoft Corporation" };

            ValidationProblem mixed = bitness.Validate(Layers(Inventory(Office("Office 32", false)), Inventory(Office("Office 64", true)))).Single();

            Assert.True(mixed.Blocking);
            Assert.Equal("OfficeBitnessMismatch", mixed.Code.ToString());
            Assert.Contains("Office 64 (64-bit)", mixed.Error);
            Assert.Empty(bitness.Validate(Layers(Inventory(Office("Office 32", false)), Inventory(Office("Office 32 too", false)))));
            Assert.True(delivery.Validate(Layers(Inventory(), Inventory(streamed))).Single().Blocking);
            Assert.Empty(delivery.Validate(Layers(Inventory(streamed), Inventory(Office("Office 32", false)))));
        }

        [Fact]
        public void EmailSettingsAreCheckedBeforeTheTestMailAndAnSmtpServerThatDoesNotAnswerIsReported()
        {
            IEmailSettingValidation validation = provider.GetEmailSettingValidation();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Func<EmailSettingInfo, string> check = info => string.Join(",", validation.ValidateEmailSetting(info).Select(p => p.Code.ToString()));

            Assert.Equal("", check(new EmailSettingInfo { EmailSettingEnabled = false, SmtpHost = "" }));
            Assert.Equal("EmailSettingInvalidSmtpHost", check(new EmailSettingInfo { EmailSettingEnabled = true, SmtpHost = "bad host", SmtpPort = 25, From = "a@b.c" }));
            Assert.Equal("EmailSettingInvalidEmailAddress", check(new EmailSettingInfo { EmailSettingEnabled = true, SmtpHost = "127.0.0.1", SmtpPort = closedPort, From = "not an address" }));
            Assert.Equal("EmailSettingSmtpConnectionFailed", check(new EmailSettingInfo { EmailSettingEnabled = true, SmtpHost = "127.0.0.1", SmtpPort = closedPort, From = "admin@example.com" }));
        }

        [Fact]
        public void TheJoinAccountNeedsAPasswordAndADomainThatAcceptsItAndAnOuMustLieInItsDomain()
        {
            // The environment's scrambler has the all-zero key, which DES refuses as weak: one of another key stands in.
            var scrambler = new Scrambler(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Func<string, string> scrambled = scrambler.Scramble;
            var directory = new Mock<IDirectoryEntryFacade>();
            directory.Setup(d => d.IsExists("LDAP://corp.example.com")).Returns(true);
            var accepted = new List<string>();
            // Built as the provider builds it, with stand-ins for the domain controllers: the directory and the logon.
            var validation = new CredentialsValidation(() => scrambler, directory.Object, (domain, user, password) =>
            {
                if (domain == "offline")
                {
                    throw new InvalidOperationException("no controller");
                }
                accepted.Add(domain + "/" + user);
                return password == "right";
            });
            Func<IList<ValidationProblem>, string> keys = problems => string.Join(",", problems.Select(p => p.Code + ":" + p.ErrorKey));

            Assert.Empty(validation.ValidateCredentials(null, null, true));
            Assert.Equal("NoPassword:PleaseProvideJoinAccountPassword", keys(validation.ValidateCredentials(scrambled(@"CORP\joiner"), "", true)));
            Assert.Equal("CredentialsCheck:IncorrectUserNameOfPassword", keys(validation.ValidateCredentials(scrambled("joiner"), scrambled("right"), true)));
            Assert.Empty(validation.ValidateCredentials(scrambled(@"CORP\joiner"), scrambled("right"), false));
            Assert.Equal("CredentialsCheck:IncorrectUserNameOfPassword", keys(validation.ValidateCredentials(scrambled("joiner@corp.example.com"), scrambled("wrong"), false)));
            Assert.Equal("CredentialsCheck:UnableToContactDomainCredentials", keys(validation.ValidateCredentials(scrambled(@"offline\joiner"), scrambled("right"), false)));
            Assert.Equal(new[] { "CORP/joiner", "corp.example.com/joiner" }, accepted);
            Assert.Equal("DomainOUCheck:OuIsNotMemberOfDomain", keys(validation.ValidateDomainAndOu("corp.example.com", "OU=Desks,DC=other,DC=com")));
            Assert.Equal("DomainOUCheck:DomainOUAccessError", keys(validation.ValidateDomainAndOu("corp.example.com", "OU=Desks, DC=corp,DC=example,DC=com")));
            Assert.Equal("DomainCheck:UnableToContactDomainOU", keys(validation.ValidateDomainAndOu("elsewhere.com", null)));
        }

        private static CertificateItem Certificate(string usage, DateTime notAfter)
        {
            var keys = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
            keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 1024));
            var pair = keys.GenerateKeyPair();
            var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            var name = new Org.BouncyCastle.Asn1.X509.X509Name("CN=user");
            generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(notAfter.AddYears(-1));
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(pair.Public);
            generator.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.ExtendedKeyUsage, false,
                                   new Org.BouncyCastle.Asn1.X509.ExtendedKeyUsage(new List<Org.BouncyCastle.Asn1.DerObjectIdentifier> { new Org.BouncyCastle.Asn1.DerObjectIdentifier(usage) }));
            var certificate = generator.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
            return new CertificateItem { Data = Convert.ToBase64String(certificate.GetEncoded()) };
        }

        [Fact]
        public void ACvdWithEncryptedFilesNeedsACurrentEfsCertificateOfItsUsers()
        {
            ICvdObjectsValidation validation = provider.CreateCvdObjectsValidation();
            var encrypted = new Pvd { PvdEfsFileCount = 3 };
            var efs = Certificate("1.3.6.1.4.1.311.10.3.4", DateTime.UtcNow.AddYears(1));
            var expired = Certificate("1.3.6.1.4.1.311.10.3.4", DateTime.UtcNow.AddDays(-1));
            var signing = Certificate("1.3.6.1.5.5.7.3.3", DateTime.UtcNow.AddYears(1));
            Func<CertificateBundle, Pvd, string> check = (bundle, cvd) => string.Join(",", validation.ValidateEfsCertificates(bundle, cvd).Select(p => p.Code.ToString()));

            Assert.Equal("", check(null, new Pvd()));
            Assert.Equal("NoEfsCertificates", check(CertificateBundle.CreateEmptyBundle(), encrypted));
            Assert.Equal("InvalidEfsCertificates", check(new CertificateBundle { Certificates = new[] { expired, signing, new CertificateItem { Data = "not base64!" } } }, encrypted));
            Assert.Equal("", check(new CertificateBundle { Certificates = new[] { signing, efs } }, encrypted));
        }

        [Fact]
        public void ABlockedCompatibilityResultFailsTheActionWithItsCodesAndASystemOnlyRestoreDoesNotCrossOperatingSystems()
        {
            IAssignmentCompatibilityVerifier verifier = provider.GetAssignmentCompatibilityVerifier();
            var device = new Container { ContainerId = new ContainerId(5), MachineName = "desk-5", OSVersion = 10 };
            var cvd = new Pvd { OSVersion = 11 };

            AssignmentCompatibilityValidationResult systemOnly = verifier.ValidateRestore(cvd, device, null, true, null, false);
            AssignmentCompatibilityValidationResult full = verifier.ValidateRestore(cvd, device, null, false, null, false, new ValidationProblem { Blocking = false, Title = "warning" });

            Assert.Equal(AssignmentCompatibilityValidationResult.ValidationCode.Blocked, systemOnly.Status);
            Assert.Equal(AssignmentCompatibilityValidationResult.ValidationCode.Warn, full.Status);
            verifier.VerifyAction(() => full, ServerEventMajorCode.CONFIRM_RESTORE_FAILED);
            var fault = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => verifier.VerifyAction(() => systemOnly, ServerEventMajorCode.CONFIRM_RESTORE_FAILED, ServerEventMinorCode.VALIDATION_FAILED_SYSTEM_ONLY_WITH_OS_MISMATCH, "5"));
            Assert.Equal(ServerEventMajorCode.CONFIRM_RESTORE_FAILED, fault.Detail.MajorCode);
            Assert.Equal(ServerEventMinorCode.VALIDATION_FAILED_SYSTEM_ONLY_WITH_OS_MISMATCH, fault.Detail.MinorCode);
        }

        [Fact]
        public void AReportingServerMustBeAnHttpUrlThatAnswersAndReportsNeedOneConfigured()
        {
            IReportValidation validation = provider.GetReportValidation();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            IReportManager manager = provider.GetReportManager();

            Assert.Equal("ReportServerInvalidUrl", validation.ValidateReportServer(new ReportServerInfo { ServerUrl = "ftp://reports" }).Single().Code.ToString());
            Assert.Equal("ReportServerUnreachable", validation.ValidateReportServer(new ReportServerInfo { ServerUrl = "http://127.0.0.1:" + closedPort + "/ReportServer" }).Single().Code.ToString());
            var notConfigured = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => manager.ListChildren("/", false));
            Assert.Equal(ServerEventMinorCode.NO_REPORT_SERVER_CONFIG, notConfigured.Detail.MinorCode);
            var invalid = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => manager.DeployReportServer(new ReportServerInfo { ServerUrl = "reports" }));
            Assert.Equal(ServerEventMinorCode.INVALID_REPORT_SERVER_URL, invalid.Detail.MinorCode);
            Assert.Empty(manager.AutoUpgradeRdl());
        }

        [Fact]
        public void TheCeipServiceIsToldWhetherToUploadAndTheCustomersVerticalAndRegionAreReadBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                var writer = new CeipConfigWriter(() => folder);
                string vertical, region;
                writer.ReadConfigure(out vertical, out region);
                Assert.Null(vertical);

                Assert.True(writer.WriteStartupConfigure(true));
                Assert.True(writer.WriteConfigure("Healthcare", "EMEA"));
                writer.ReadConfigure(out vertical, out region);

                Assert.Equal("YES", File.ReadAllText(Path.Combine(folder, "conf", "JoinCEIP.conf")));
                Assert.Equal(new[] { "Healthcare", "EMEA" }, new[] { vertical, region });
                writer.WriteStartupConfigure(false);
                Assert.Equal("NO", File.ReadAllText(Path.Combine(folder, "conf", "JoinCEIP.conf")));
            }
            finally
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void MongoServicesOfActiveNodesAreStartedAndThoseOfInactiveNodesStopped()
        {
            environment.Storage.RunUpdate(s =>
            {
                s.Save(new MongoServerNode { IsActive = true, ServiceName = "a" });
                s.Save(new MongoServerNode { IsActive = false, ServiceName = "b" });
            });
            var configurer = new Mock<IMongoConfigurer>();

            // Built as the provider builds it, with a stand-in for the configurer that starts and stops MongoDB's services.
            new MongoEnabler(provider.Storage, provider.GetCommonStorageOperations(), configurer.Object).EnableDisableMongo();

            configurer.Verify(c => c.TryToStopMongoServices(It.Is<IList<MongoServerNode>>(n => n.Single().ServiceName == "b")));
            configurer.Verify(c => c.TryToStartMongoServices(It.Is<IList<MongoServerNode>>(n => n.Single().ServiceName == "a"), true));
        }

        [Fact]
        public void ARemoteVolumeIsAvailableWhenItsRootNamesItAsTheVolume()
        {
            var volume = new Volume { Id = 4, Path = "share" };
            IRemoteStorageUtils utils = provider.GetRemoteStorageUtils();

            Assert.False(utils.CheckIfAvailable(environment.VolumeMounter, volume));
            new VolumeIdSerializer().Serialize(environment.VolumeMounter, volume);
            Assert.True(utils.CheckIfAvailable(environment.VolumeMounter, volume));
            Assert.False(utils.CheckIfAvailable(environment.VolumeMounter, new Volume { Id = 5, Path = "share" }));
        }

        [Fact]
        public void ImportingALayerGroupWhoseBaseImageIsNotStoredIsRefusedAsAMissingBaseImage()
        {
            ManagementEnvironment.SetProvider(provider);
            var group = new LayerGroup { Name = "office", Layers = new List<BaseImage> { new BaseImage { ID = 7, BIID = 7, LayerType = LayerType.Base } } };

            var fault = Assert.Throws<FaultException<ManagementServerFaultCode>>(() => new AdminApiLogic().ImportLayerGroups(new List<LayerGroup> { group }));

            Assert.Equal(ServerEventMinorCode.NO_BI, fault.Detail.MinorCode);
        }
    }
}
