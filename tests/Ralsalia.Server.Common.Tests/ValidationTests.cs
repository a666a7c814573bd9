using System.Collections.Generic;
using System.Linq;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Drivers;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.ProgramFilesValidations;
using Ralsalia.Server.Common.Stores;
using Xunit;

// ValidationSmith scans every loaded assembly's types once; a mock type that another test is still
// building at that moment makes the scan throw, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralsalia.Server.Common.Tests
{
    public class ValidationTests
    {
        private static BaseImage Layer(int id, LayerType type = LayerType.Base, short os = (short)OSVersion.Win10x64)
        {
            return new BaseImage { ID = id, Name = "layer" + id, LayerType = type, OsVersion = os };
        }

        private static ValidationDataInfo Info(Pvd cvd, BaseImage newBase, params BaseImage[] added)
        {
            return new ValidationDataInfo
            {
                Cvd = cvd,
                Device = cvd.Container,
                AssignmentData = new CvdAssignmentData(cvd, new List<BaseImage>(), new List<BaseImage>(), newBase, added.ToList(), new List<BaseImage>())
            };
        }

        private static MachineInventory Inventory(params AddRemoveProgram[] programs)
        {
            return new MachineInventory { AddRemovePrograms = programs };
        }

        private static readonly AddRemoveProgram ViewAgent = new AddRemoveProgram
        {
            DisplayName = "View Agent", DisplayVersion = "6.0.0", UpgradeCode = AddRemoveProgram.VMwareViewAgent6UpgradeCode
        };

        [Fact]
        public void AssignmentDataTakesPendingLayersOverActualOnesAndAppliesTheChange()
        {
            var a = Layer(1, LayerType.App); var b = Layer(2, LayerType.App); var c = Layer(3, LayerType.App);
            var baseLayer = Layer(10);
            var cvd = new Pvd { ActualBaseImage = baseLayer };

            var data = new CvdAssignmentData(cvd, new List<BaseImage> { a }, new List<BaseImage> { a, b }, null,
                                             new List<BaseImage> { c }, new List<BaseImage> { a });

            Assert.Equal(new[] { b, c }, data.DesiredLayers);
            Assert.Equal(new[] { c }, data.EffectiveAddedLayers);
            Assert.Equal(new[] { a }, data.EffectiveRemovedLayers);
        }

        [Fact]
        public void ValidatorWhoseDataWasNotFetchedReportsNothing()
        {
            var info = Info(new Pvd(), Layer(10, os: (short)OSVersion.Win7), Layer(1, LayerType.App, (short)OSVersion.Win10));
            info.Device = new Container { OSVersion = (int)OSVersion.Win10x64 };
            var validator = new BlockOnOsMismatchDeviceAndLayersValidator();

            Assert.Equal(2, validator.Validate(info).Count(p => p.Blocking));

            info.FetchingResult &= ~FetchingResult.DeviceFetched;
            Assert.Empty(validator.Validate(info));
        }

        [Fact]
        public void FailedFetchBlocksAndNamesTheMissingAppLayers()
        {
            var info = new ValidationDataInfo();
            info.FetchingResult &= ~FetchingResult.LayersFetched;
            info.InvalidAppLayers.Add(5);
            info.InvalidAppLayers.Add(9);

            var problem = new BlockOnNotAllDataFetchedValidator().Validate(info).Single();

            Assert.True(problem.Blocking);
            Assert.Equal(ValidationProblemCode.RetrieveDataFailed, problem.Code);
            Assert.Equal("UnableToRetrieveAppLayerFromDb", problem.TitleKey);
            Assert.Equal(new[] { " 5 9" }, problem.TitleArguments);
            Assert.Empty(new BlockOnNotAllDataFetchedValidator().Validate(new ValidationDataInfo()));
        }

        [Fact]
        public void AppLayersWithoutAnyBaseLayerAreBlocked()
        {
            var validator = new BlockAssignmentWhenAppRequiresBaseForCvdWithoutBaseValidator();
            var cvd = new Pvd();

            Assert.True(validator.Validate(Info(cvd, null, Layer(1, LayerType.App))).Single().Blocking);

            cvd.ActualBaseImage = Layer(10);
            Assert.Empty(validator.Validate(Info(cvd, null, Layer(1, LayerType.App))));
        }

        [Fact]
        public void LayersBringingAViewAgentTheCvdLacksAreBlocked()
        {
            var info = Info(new Pvd(), null, Layer(1, LayerType.App));
            info.CvdMachineInventory = Inventory();
            info.DesiredAppLayersCvdObjects[typeof(MachineInventory)] = new List<object> { Inventory(ViewAgent) };
            var validator = new ViewAgentInstallStatusChangeValidator();

            var problem = validator.Validate(info).Single();
            Assert.True(problem.Blocking);
            Assert.Equal(ValidationProblemCode.ViewAgentInstallStatusChangeInAssignLayersOperation, problem.Code);

            info.CvdMachineInventory = Inventory(ViewAgent);
            Assert.Empty(validator.Validate(info));
        }

        [Fact]
        public void MigrationChecksIgnoreTheCvdPrograms()
        {
            var info = Info(new Pvd(), null, Layer(1, LayerType.App));
            info.CvdMachineInventory = Inventory(ViewAgent);
            info.DesiredAppLayersCvdObjects[typeof(MachineInventory)] = new List<object> { Inventory(ViewAgent) };

            Assert.Empty(new ViewAgentInstallStatusChangeValidator().Validate(info));
            Assert.Single(new ViewAgentInstallStatusChangeMigrationValidator().Validate(info));
        }

        [Fact]
        public void SmithForgesTheRegisteredValidatorsOfAFlowAndDropsTheRest()
        {
            var types = new Regulator().GetLayersAssignmentValidations();
            var smith = new ValidationSmith();

            var specific = smith.ForgeSpecificValidators(types);

            Assert.IsType<BlockOnNotAllDataFetchedValidator>(specific.First());
            Assert.Contains(specific, x => x is BlockAssignmentWhenAppRequiresBaseForCvdWithoutBaseValidator);
            Assert.True(specific.Count < types.Count);
            Assert.Empty(smith.ForgeGenericValidators(new[] { ValidatorType.BlockOnFailedToReadDataFromDatabase }));
        }

        [Fact]
        public void DevicesNoDesiredLayerHasADriverForAreWarnedAbout()
        {
            var info = Info(new Pvd { Container = new Container() }, Layer(10));
            info.DesiredBaseLayerCvdObject[typeof(DriverBundle)] = new DriverBundle { InfInfo = new[] { new InfInfo { PnpIds = new[] { @"PCI\VEN_1" } } } };
            info.DeviceMachineInventory = new MachineInventory
            {
                HWDevices = new[]
                {
                    new HWDevice { Name = "disk", HardwareID = new[] { @"pci\ven_1" } },
                    new HWDevice { Name = "camera", HardwareID = new[] { @"USB\VID_9" } }
                }
            };

            var problem = new WarnOnMissingDriversValidator().Validate(info).Single();

            Assert.False(problem.Blocking);
            Assert.Equal(ValidationProblemCode.WarnOnMissingSupportForTargetDeviceMigration, problem.Code);
            Assert.Contains("camera", problem.Error);
            Assert.DoesNotContain("disk", problem.Error);
        }

        private class PreparedStation : IFetchingStation
        {
            private readonly IList<ValidationDataInfo> infos;

            public PreparedStation(params ValidationDataInfo[] infos)
            {
                this.infos = infos;
            }

            public ValidationDataOut FetchData(IList<IValidator> validators, ValidationDataIn data)
            {
                return new ValidationDataOut { Info = infos };
            }
        }

        [Fact]
        public void EachValidatedCvdGetsAResultNamedAfterItAndBlockedWhenItsDataCouldNotBeRead()
        {
            var found = new ValidationDataInfo { Cvd = new Pvd { PvdId = new PvdId(1), Name = "desk", LastUser = "ann", Container = new Container { MachineModelName = "T61" } } };
            var missing = new ValidationDataInfo();
            missing.FetchingResult &= ~FetchingResult.CvdFetched;
            var mechanics = new ValidationMechanics(new Regulator(), new ValidationSmith(), new PreparedStation(found, missing), new ValidationsOperator(), null, false);

            var results = mechanics.ValidateSetDriverLibrary(new List<PvdId> { new PvdId(1), new PvdId(2) });

            Assert.Equal("desk", results[0].ElementName);
            Assert.Equal("ann", results[0].ElementUsername);
            Assert.Equal("T61", results[0].ElementMachineModel);
            Assert.Equal(AssignmentCompatibilityValidationResult.ValidationCode.Passed, results[0].Status);
            Assert.Equal(2, results[1].ElementId);
            Assert.Equal(AssignmentCompatibilityValidationResult.ValidationCode.Blocked, results[1].Status);
        }

        [Fact]
        public void AnEntryWithoutACvdGetsNoPreviousLayersBesideOneWhoseCvdHasThem()
        {
            var held = Layer(7, LayerType.App);
            var common = new Mock<ICommonStorageOperations>();
            common.Setup(x => x.GetAppLayersRelationsForCvds(null, It.IsAny<IList<long>>()))
                  .Returns(new List<CvdBaseImageRelation> { new CvdBaseImageRelation { CvdId = 1, Layer = held, LayerStatus = LayerStatus.Enforced } });
            var management = new Mock<IManagementStorageOperations>();
            management.Setup(x => x.GetBaseImagesByImageIdentifiers(null, It.IsAny<IList<ImageIdentifier>>())).Returns(new List<BaseImage>());
            var provider = new Mock<IManagementEnvironment>();
            provider.Setup(x => x.GetManagementStorageOperations()).Returns(management.Object);
            provider.Setup(x => x.GetCommonStorageOperations()).Returns(common.Object);
            ManagementEnvironment.SetProvider(provider.Object);
            var fetched = new ValidationDataOut { Info = new List<ValidationDataInfo> { new ValidationDataInfo(), new ValidationDataInfo() } };

            new ValidationLayerDataFetcher(null, false).Fetch(new ValidationDataIn
            {
                Info = new List<ValidationRequestInfo> { new ValidationRequestInfo { CvdId = new PvdId(1) }, new ValidationRequestInfo { ContainerId = new ContainerId(4) } }
            }, fetched);

            Assert.Equal(new[] { held }, fetched.Info[0].ActualLayers);
            Assert.Empty(fetched.Info[1].ActualLayers);
            Assert.Empty(fetched.Info[1].PendingLayers);
        }

        [Fact]
        public void AUserDataRestoreTakesTheProfilesOfTheDeviceAlone()
        {
            var cvd = new Pvd { Container = new Container { ContainerId = new ContainerId(4) } };
            var known = new Mock<IDataFetcher>();
            known.Setup(x => x.Fetch(It.IsAny<ValidationDataIn>(), It.IsAny<ValidationDataOut>()))
                 .Callback((ValidationDataIn data, ValidationDataOut fetched) => { fetched.Info[0] = Info(cvd, Layer(10)); fetched.DriverStoreExists = true; });
            var creator = new Mock<IDataFetcherCreator>();
            creator.Setup(x => x.CreateFetcher(It.IsAny<NHibernate.ISession>())).Returns(known.Object);
            var factory = new Mock<IDataFetcherFactory> { DefaultValue = DefaultValue.Mock };
            factory.Setup(x => x.GetLayerFetcherCreator(false)).Returns(creator.Object);
            factory.Setup(x => x.GetProfileFetcherCreator()).Returns(new ProfileFetcherCreator());
            factory.Setup(x => x.GetPlainCopyDataFetcherCreator()).Returns(new PlainCopyDataFetcherCreator());
            var profiles = new Mock<IProfileStore>();
            profiles.Setup(x => x.CalculateContainerProfiles(null, It.IsAny<IDictionary<ContainerId, IDictionary<OSVersion, OSVersion>>>()))
                    .Returns(new Dictionary<ContainerId, IList<Entities.Profile>> { { cvd.Container.ContainerId, new List<Entities.Profile>() } });
            var maps = new Mock<IOsManipulationMapUtil>();
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(x => x.GetOsManipulationMapUtil()).Returns(maps.Object);
            var storage = new Mock<IStorage>();
            storage.Setup(x => x.RunUpdate(It.IsAny<System.Action<NHibernate.ISession>>())).Callback((System.Action<NHibernate.ISession> a) => a(null));
            var provider = new Mock<IManagementEnvironment>();
            provider.Setup(x => x.GetDataFetcherFactory()).Returns(factory.Object);
            provider.Setup(x => x.Storage).Returns(storage.Object);
            provider.Setup(x => x.GetProfileStore()).Returns(profiles.Object);
            provider.Setup(x => x.CreateServerEnvironment()).Returns(environment.Object);
            ManagementEnvironment.SetProvider(provider.Object);
            var validator = new Mock<IValidator>();
            validator.Setup(x => x.DataNeeded).Returns(NeededDataFlags.NeedProfiles);
            var request = new ValidationRequestInfo { CvdId = new PvdId(1), ContainerId = new ContainerId(4), CustomValidationFlags = CustomValidationFlags.RestoreUserData };

            new FetchingStation().FetchData(new List<IValidator> { validator.Object }, new ValidationDataIn { Info = new List<ValidationRequestInfo> { request } });

            maps.Verify(x => x.GetUniversalOsManipulationMap(cvd.Container, null, null), Times.Once());
        }
    }
}
