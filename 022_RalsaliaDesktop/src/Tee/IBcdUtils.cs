/*
 * Boot configuration store helpers that load, unload and save the live store, open its objects
 * key, list root elements and delete elements by name or by rule dictionary.
 */
using System.Collections.Generic;
using System.ComponentModel.Design;
using Ralsalia.Common;
using Microsoft.Win32;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Tee
{
    public interface IBcdUtils
    {
        INativeKey OpenObjectsKey(string path);
        string GetLiveBcdPath();
        IList<string> GetBcdRootElements(string loadedBcdObjectsPath);
        /// <summary>
        /// Takes the loaded objects path on each call rather than holding it as state.
        /// </summary>
        void NukeBcdElement(string loadedBcdObjectsPath, string bcdElementToNuke);
        void NukeMatchingBcdElement(string loadedBcdObjectsPath, string bcdElementToNuke, Dictionary<string, string> elementRuleDictionary);
        bool UnloadLiveBcd();
        bool LoadLiveBcd();
        void SaveLiveBcd(string targetPath);
        string GetLiveBcdLocale();
    }    
}
