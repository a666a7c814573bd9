using System.Collections.Generic;
using Management.ClientCommon.Controls;
using Moq;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
using Xunit;

namespace Ralsalia.Management.ClientLogic.Tests
{
    public class AssignValidationPresenterTests
    {
        private readonly Console console = new Console();
        private readonly Mock<IAssignValidationControl> control = new Mock<IAssignValidationControl>();

        private static AssignmentCompatibilityValidationResult Warned(long cvd)
        {
            return new AssignmentCompatibilityValidationResult(cvd, "cvd", "user", "model")
            {
                ValidationProblems = new[] { new ValidationProblem { Blocking = false } }
            };
        }

        [Fact]
        public void AUniformSelectionOffersOnlyTheActionThatChangesIt()
        {
            var selection = new List<AssignmentCompatibilityValidationResult> { Warned(1), Warned(2) };
            control.SetupAllProperties();
            control.Setup(c => c.GetValidationsSelection()).Returns(selection);
            control.Setup(c => c.GetValidationResult()).Returns(selection);
            new AssignValidationPresenter(Console.ServerIp, console.Snapin.Object, control.Object);

            control.Raise(c => c.OnValidationSelectionChanged += null);
            Assert.True(control.Object.ForceAssignEnabled);
            Assert.False(control.Object.UnforceAssignEnabled);

            control.Raise(c => c.OnForceApproveButtonOnClick += null, (IList<AssignmentCompatibilityValidationResult>)selection);
            Assert.False(control.Object.ForceAssignEnabled);
            Assert.True(control.Object.UnforceAssignEnabled);
        }
    }
}
