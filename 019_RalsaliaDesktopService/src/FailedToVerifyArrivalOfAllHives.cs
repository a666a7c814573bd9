/*
 * An exception type that adds nothing beyond the base Exception.
 */
using System;

namespace Ralsalia.Desktop.Service
{
    public class FailedToVerifyArrivalOfAllHives : Exception
    {
    }
}
