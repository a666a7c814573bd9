namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// Wizard validation status.
    /// </summary>
    public enum WizardStatus : short
    { 
        /// <summary>
        /// None clears validation; Loading and AfterLoad describe the loading animation rather than
        /// a verdict.
        /// </summary>
        None,
        OK,
        Warning,
        Error,
        Loading,
        AfterLoad  // after loading - happens once for each time that the loading animation was running
    }

}
