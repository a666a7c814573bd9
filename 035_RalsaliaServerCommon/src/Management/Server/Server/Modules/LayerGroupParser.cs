namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// Reads the CSV file of layer groups that GetLayerGroup imports: one group a line, its
    /// fields separated by commas, and each layer named as the console shows it, "Name (X.Y)".
    /// The export tool writes that file, with the titles line first.
    /// </summary>
    public static class LayerGroupParser
    {
        public const string Titles = "Name, Description, Base layer, App layers";

        /// <summary>
        /// The fields of each line that is not blank or the titles line, trimmed.
        /// </summary>
        public static IList<IList<string>> Parse(byte[] content)
        {
            var rows = new List<IList<string>>();
            using (var reader = new StreamReader(new MemoryStream(content), Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0 && line.Trim() != Titles)
                    {
                        rows.Add(line.Split(',').Select(field => field.Trim()).ToList());
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// One line for each group: its name, description, base layer and app layers.
        /// </summary>
        public static void WriteLayerGroups(IEnumerable<LayerGroupInfo> layerGroups, TextWriter writer, bool writeTitles)
        {
            if (writeTitles)
            {
                writer.WriteLine(Titles);
            }
            foreach (LayerGroupInfo layerGroup in layerGroups)
            {
                var fields = new List<string> { layerGroup.Name, layerGroup.Description, LayerName(layerGroup.BaseLayer) };
                fields.AddRange(layerGroup.AppLayers.Select(LayerName));
                writer.WriteLine(string.Join(", ", fields));
            }
        }

        private static string LayerName(Ralsalia.Management.Common.BaseImageInfo layer)
        {
            return string.Format("{0} ({1}.{2})", layer.Name, layer.BiIdentifier.Version.Major, layer.BiIdentifier.Version.Minor);
        }

        /// <summary>
        /// Splits "Name (X.Y)" into its name and version; any other form throws.
        /// </summary>
        public static void GetBaseLayerNameAndVersion(string layer, out string name, out int majorVersion, out int minorVersion)
        {
            int open = layer.LastIndexOf('(');
            if (open < 0 || !layer.TrimEnd().EndsWith(")"))
            {
                throw new System.FormatException("A layer is named \"Name (X.Y)\": " + layer);
            }
            ImageVersion version = ImageVersion.Parse(layer.Substring(open + 1).TrimEnd().TrimEnd(')'));
            name = layer.Substring(0, open).Trim();
            majorVersion = version.Major;
            minorVersion = version.Minor;
        }
    }
}
