using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Wizards;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class ValidateAndExecuteWizardTests
    {
        private readonly Console console = new Console();
        private readonly Mock<IBICompatibilityValidationWizard> wizard = new Mock<IBICompatibilityValidationWizard> { DefaultValue = DefaultValue.Mock };
        private bool committed;

        public ValidateAndExecuteWizardTests()
        {
            console.Forms.Setup(f => f.CreateBiCompatibilityValidationWizard(It.IsAny<string>(), It.IsAny<string>())).Returns(wizard.Object);
        }

        private static readonly IList<PvdId> Cvds = new List<PvdId> { new PvdId(1), new PvdId(2), new PvdId(3) };

        private static AssignmentCompatibilityValidationResult Result(long cvd, bool blocking)
        {
            return new AssignmentCompatibilityValidationResult(cvd, "cvd", "user", "model")
            {
                ValidationProblems = new[] { new ValidationProblem { Blocking = blocking } }
            };
        }

        private void ApplyDriverLibrary(params AssignmentCompatibilityValidationResult[] problems)
        {
            console.Api.Setup(a => a.ValidateSetDriverLibrary(It.IsAny<IList<PvdId>>())).Returns(problems.ToList());
            IValidateAndExecuteWizardPresenter presenter = ClientEnvironment.CreateSetDriverLibraryWizardPresenter(
                console.Snapin.Object, Console.ServerIp, console.Api.Object, () => committed = true);
            presenter.Show(Cvds, new List<CollectionId>(), null);
        }

        private IList<long> LibrarySetOn()
        {
            var call = console.Api.Invocations.Single(i => i.Method.Name == "SetDriverLibrary");
            return ((IList<PvdId>)call.Arguments[0]).Select(p => p.Id).ToList();
        }

        [Fact]
        public void WithNothingToShowTheDriverLibraryIsAppliedToEveryCvdWithoutTheWizard()
        {
            ApplyDriverLibrary();

            Assert.Equal(new long[] { 1, 2, 3 }, LibrarySetOn());
            Assert.True(committed);
            console.Snapin.Verify(s => s.ShowDialog(wizard.Object), Times.Never());
        }

        [Fact]
        public void AProblemOpensTheWizardAndOnlyCvdsThatMayGoAheadAreCommitted()
        {
            var warned = Result(2, false);
            ApplyDriverLibrary(Result(1, true), warned);
            console.Snapin.Verify(s => s.ShowDialog(wizard.Object));

            wizard.Raise(w => w.Committing += null);
            Assert.Equal(new long[] { 3 }, LibrarySetOn());

            console.Api.Invocations.Clear();
            warned.Force(true);
            wizard.Raise(w => w.Committing += null);
            Assert.Equal(new long[] { 2, 3 }, LibrarySetOn());
        }

        [Fact]
        public void ARefusedCommitIsExplainedAndTheWizardCloses()
        {
            ApplyDriverLibrary(Result(1, true));
            console.Api.Setup(a => a.SetDriverLibrary(It.IsAny<IList<PvdId>>())).Throws(new FaultException<ManagementServerFaultCode>(
                new ManagementServerFaultCode(ServerEventMajorCode.GENERAL_ERROR, ServerEventMinorCode.ASSIGN_CVD_IN_PROGRESS)));

            wizard.Raise(w => w.Committing += null);

            console.Snapin.Verify(s => s.ShowErrorDialog(ManagementStrings.PriorAssignmentIsAlreadyInProgress(), ManagementStrings.AssignError()));
            wizard.Verify(w => w.Close());

            console.Api.Setup(a => a.SetDriverLibrary(It.IsAny<IList<PvdId>>())).Throws(new FaultException<ManagementServerFaultCode>(
                new ManagementServerFaultCode(ServerEventMajorCode.GENERAL_ERROR, ServerEventMinorCode.VOLUME_NOT_EMPTY)));
            wizard.Raise(w => w.Committing += null);

            console.Snapin.Verify(s => s.ShowErrorDialog(It.IsAny<string>(), It.IsAny<string>()), Times.Exactly(2));
        }
    }
}
