/*
 * Config section with two string settings, stored as the serverDir and outputDir attributes and
 * read and written through the base indexer; the server dir defaults to a fixed path and the
 * output dir to the relative "CvdExplorer", and changes reach the file only when the form calls
 * Save.
 */
using System;
using System.Configuration;

namespace Ralsalia.Server.Tools.CvdExplorer
{
    public partial class CvdExplore
    {
        public class CvdExploreConfig : ConfigurationSection
        {
            [ConfigurationProperty("serverDir", DefaultValue = @"C:\MirageStorage\")]
            public String DefaultVolumeDir
            {
                get
                {
                    return (String) this["serverDir"];
                }
                set
                {
                    this["serverDir"] = value;
                }
            }

            [ConfigurationProperty("outputDir", DefaultValue = @"CvdExplorer")]
            public String OutputDir
            {
                get
                {
                    return (String) this["outputDir"];
                }
                set
                {
                    this["outputDir"] = value;
                }
            }
        }
    }
}
