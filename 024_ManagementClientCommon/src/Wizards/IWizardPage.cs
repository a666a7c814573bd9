using System;

namespace Management.ClientCommon.Wizards
{
    /// <summary>
    /// Interface represent a wizard page.
    /// </summary>
    public interface IWizardPage
    {
        /// <summary>
        /// Caption of the this wizard page.
        /// </summary>
        String Caption
        { 
            get; 
            set; 
        }
        /// <summary>
        /// Description of the this wizard page.
        /// </summary>
        String Description
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable: null leaves the button state to the wizard, while true or false forces it;
        /// only PrevButtonEnabled can be read back.
        /// </summary>
        Nullable<Boolean> NextButtonEnabled
        {
            set;
        }

        /// <summary>
        /// Unlike Next and Finish, this one can be read back.
        /// </summary>
        Nullable<Boolean> PrevButtonEnabled
        {
            get;
            set;
        }

        Nullable<Boolean> FinishButtonEnabled
        {
            set;
        }

        /// <summary>
        /// Like Nexting at a wizards, this event will be fired before the underlying control
        /// allows the user to continue to the next wizard page.
        /// </summary>
        event Action<Object, WizardEventArgs> Selecting;

        /// <summary>
        /// Like Finishing at a wizard, this event will be fired before the underlying control
        /// allows the user to finish the wizard.
        /// </summary>
        event Action<Object, WizardEventArgs> Finish;

        /// <summary>
        /// Tells whether this wizard page is of the given template type
        /// </summary>
        /// <typeparam name="TPageType"></typeparam>
        /// <returns></returns>
        Boolean Is<TPageType>();
    }
}
