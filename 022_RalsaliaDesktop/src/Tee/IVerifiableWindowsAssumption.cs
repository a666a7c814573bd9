/*
 * Checks one item and returns a text description of that check.
 */
using System;

namespace Ralsalia.Desktop.Tee
{
    public interface IVerifiableWindowsAssumption
    {
        void Verify(string item);
        String DescribeVerification(string item);
    }
}
