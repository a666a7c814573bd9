namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// Reads the CSV file of layer groups that GetLayerGroup imports: one group a line, its
    /// fields separated by commas, and each layer named as the console shows it, "Name (X.Y)".
    /// </summary>
    public static class LayerGroupParser
    {
        /// <summary>
        /// The fields of each line that is not blank, trimmed.
        /// </summary>
        public static IList<IList<string>> Parse(byte[] content)
        {
            var rows = new List<IList<string>>();
            using (var reader = new StreamReader(new MemoryStream(content), Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0)
                    {
                        rows.Add(line.Split(',').Select(field => field.Trim()).ToList());
                    }
                }
            }
            return rows;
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
