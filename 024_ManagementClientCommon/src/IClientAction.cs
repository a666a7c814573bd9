/*
 * Client action whose Enabled flag can be read and set, while Visible can only be set.
 */
namespace Management.ClientCommon
{
    public interface IClientAction
    {
        bool Enabled { get; set; }

        bool Visible { set; }
    }
}
