/*
 * Reads and writes SioConfig as XML next to the program, so settings chosen in FormConfig last
 * until the next run.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Peldevia.Driver;

namespace Peldevia.Helper
{
    /// <summary>
    /// Keeps the serial settings in SioConfig.xml in the program's folder.
    /// </summary>
    public class SioSerializeHelper
    {
        private static string ConfigPath
        {
            // Built on each use from the application base directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SioConfig.xml"); }
        }

        public static SioConfig LoadConfig()
        {
            // Without a saved file the defaults apply; a malformed file makes Deserialize throw.
            if (!File.Exists(ConfigPath))
                return new SioConfig();
            using (FileStream fs = new FileStream(ConfigPath, FileMode.Open, FileAccess.Read))
            {
                return (SioConfig)new XmlSerializer(typeof(SioConfig)).Deserialize(fs);
            }
        }

        public static void SaveConfig(SioConfig config)
        {
            // FileMode.Create replaces any earlier file completely.
            using (FileStream fs = new FileStream(ConfigPath, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(typeof(SioConfig)).Serialize(fs, config);
            }
        }
    }
}
