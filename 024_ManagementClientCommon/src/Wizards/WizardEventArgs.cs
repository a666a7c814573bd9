/*
 * Event data for wizards, carrying a single untyped Tag object.
 */
namespace Management.ClientCommon.Wizards
{
    public class WizardEventArgs
    {
        public object Tag { get; set; }
    }
}
