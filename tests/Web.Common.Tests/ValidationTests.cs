using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Management.Common;
using Xunit;

namespace Web.Common.Tests
{
    /// <summary>
    /// The page's view of the management server's validation results, as WebProxy hands them on.
    /// </summary>
    public class ValidationTests
    {
        private static ValidationProblem Problem(bool blocking, string title = null)
        {
            return new ValidationProblem { Blocking = blocking, Code = ValidationProblemCode.BadTokenExpired, Title = title };
        }

        [Fact]
        public void ProblemLevelFollowsBlockingAndKeysFallBackToTheCode()
        {
            var blocked = (ValidationInfo)Problem(true);
            Assert.Equal(ValidationCode.Blocked, blocked.ErrorLevel);
            Assert.Equal("BadTokenExpiredTitle", blocked.TitleKey);
            Assert.Equal("BadTokenExpiredDescription", blocked.DescriptionKey);
            Assert.Equal("BadTokenExpiredResolution", blocked.ResolutionKey);

            var warning = (ValidationInfo)Problem(false, "Token expired");
            Assert.Equal(ValidationCode.Warn, warning.ErrorLevel);
            Assert.Null(warning.TitleKey);
            Assert.Equal("Token expired", warning.Title);
        }

        [Fact]
        public void StatusIsBlockedOverForcedOverWarnedAndForcingABlockThrows()
        {
            var result = (ValidationResult)new AssignmentCompatibilityValidationResult();
            Assert.Equal(ValidationCode.None, result.Status);

            result = (ValidationResult)new AssignmentCompatibilityValidationResult { ValidationProblems = new[] { Problem(false) } };
            Assert.Equal(ValidationCode.Warn, result.Status);
            result.Force = true;
            Assert.Equal(ValidationCode.Ignored, result.Status);

            result = (ValidationResult)new AssignmentCompatibilityValidationResult { ValidationProblems = new[] { Problem(false), Problem(true) } };
            Assert.Equal(ValidationCode.Blocked, result.Status);
            Assert.ThrowsAny<Exception>(() => result.Force = true);
        }

        [Fact]
        public void AssignmentResultCountsErrorsAndWarningsForItsElement()
        {
            var assignment = new AssignmentCompatibilityValidationResult(12, "pc12", "bob", "model")
            {
                ValidationProblems = new[] { Problem(true), Problem(false), Problem(false) }
            };
            var result = (ValidationResult)assignment;
            Assert.Equal(1, result.Errors);
            Assert.Equal(2, result.Warnings);
            Assert.Equal(12, result.ElementId);
            Assert.Equal("bob", result.ElementUsername);
        }

        [Fact]
        public void CombinedResultListsAssignmentProblemsThenTheDriveProblem()
        {
            var drive = new DriveCompatibilityValidationResult
            {
                ValidationProblem = Problem(true),
                SourceByteCount = 100,
                SourceDrives = new[] { new DriveInformation { Name = "C:" } }
            };
            ValidationResult result = new AssignmentAndDriveCompatibilityValidationResult
            {
                AssignmentCompatibilityValidationResult = new AssignmentCompatibilityValidationResult { ValidationProblems = new[] { Problem(false) } },
                DriveCompatibilityValidationResult = drive
            };

            Assert.Equal(2, result.ValidationInfos.Count);
            Assert.Equal(ValidationCode.Warn, result.ValidationInfos[0].ErrorLevel);
            var driveInfo = result.ValidationInfos[1];
            Assert.Equal(ValidationCode.Blocked, driveInfo.ErrorLevel);
            Assert.Equal(100, driveInfo.SourceByteCount);
            Assert.Equal(new[] { drive.SourceDrives[0].ToString() }, driveInfo.SourceDrives);
            Assert.Empty(driveInfo.TargetDrives);
        }
    }
}
