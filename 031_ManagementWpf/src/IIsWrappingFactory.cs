/*
 * Declares an internal contract whose implementers report a read-only factory-rule flag.
 */
namespace Management.Wpf
{
    internal interface IIsWrappingFactory
    {
        bool IsFactoryRule { get; }
    }
}
