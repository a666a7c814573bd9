/*
 * Adapts a button to the client action interface: reading or writing Enabled reads or writes the
 * wrapped button's IsEnabled flag directly, and the adapter keeps no state of its own.
 */
namespace Management.ClientCommon
{
    public class ButtonAction : IClientAction
    {
        private readonly IButton button;

        public ButtonAction(IButton but)
        {
            button = but;
        }

        public bool Enabled
        {
            get
            {
                return button.IsEnabled;
            }
            set
            {
                button.IsEnabled = value;
            }
        }

        public bool Visible
        {
            set
            {

            }
        }
    }
}
