using System;
using System.Windows.Controls;
using Management.ClientCommon.Wizards;

namespace Management.Wpf.Wizards
{
    /// <summary>
    /// One step of a Wizard: its content is the step's control; the Wizard shows its Caption and
    /// Description above it and reads the button states from it.
    /// </summary>
    public class WizardPage : ContentControl, IWizardPage
    {
        private string caption;
        private string description;
        private bool? nextButtonEnabled;
        private bool? prevButtonEnabled;
        private bool? finishButtonEnabled;

        internal Wizard Owner { get; set; }

        public string Caption
        {
            get { return caption; }
            set { caption = value; Changed(); }
        }

        public string Description
        {
            get { return description; }
            set { description = value; Changed(); }
        }

        public bool? NextButtonEnabled
        {
            get { return nextButtonEnabled; }
            set { nextButtonEnabled = value; Changed(); }
        }

        public bool? PrevButtonEnabled
        {
            get { return prevButtonEnabled; }
            set { prevButtonEnabled = value; Changed(); }
        }

        public bool? FinishButtonEnabled
        {
            get { return finishButtonEnabled; }
            set { finishButtonEnabled = value; Changed(); }
        }

        public event Action<object, WizardEventArgs> Selecting;

        public event Action<object, WizardEventArgs> Finish;

        public bool Is<TPageType>()
        {
            return this is TPageType;
        }

        internal void RaiseSelecting()
        {
            var handler = Selecting;
            if (handler != null)
                handler(this, new WizardEventArgs());
        }

        internal void RaiseFinish()
        {
            var handler = Finish;
            if (handler != null)
                handler(this, new WizardEventArgs());
        }

        private void Changed()
        {
            if (Owner != null && Owner.CurrentPage == this)
                Owner.UpdateSelectedPage();
        }
    }
}
