/*
 * Declares Clear, a method that remembers a file path with its exception, and SnitchFileFouls.
 */
using System;

namespace Ralsalia.Desktop.Service
{
    public interface IFoulSnitch
    {
        void Clear();
        void RememberFileFoul(string path, Exception e);
        void SnitchFileFouls();
    }
}
