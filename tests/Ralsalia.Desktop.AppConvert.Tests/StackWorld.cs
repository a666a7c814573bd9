using System;
using System.IO;
using Ralsalia.Common;
using Xunit;

namespace Ralsalia.Desktop.AppConvert.Tests
{
    [CollectionDefinition("World", DisableParallelization = true)]
    public class WorldCollection
    {
    }

    /// <summary>
    /// A world whose drive d: is a temporary folder, with the real XML files of the desktop.
    /// </summary>
    public class StackWorld : T, IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public StackWorld()
        {
            T.SetWorld(this);
        }

        public void Dispose()
        {
            T.SetWorld(null);
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }

        /// <summary>A path of drive d: in the temporary folder.</summary>
        public string Local(string path)
        {
            return Path.Combine(Root, PathUtils.PathWithoutVolume(path).Replace('\\', '/'));
        }

        public void Write(object obj, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(path)));
            XmlUtils.XmlSerializeObject(obj, Local(path));
        }

        public override K XmlDeserializeObject<K>(string filePath)
        {
            return XmlUtils.XmlDeserializeObject<K>(Local(filePath));
        }
    }
}
