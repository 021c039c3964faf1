using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.util
{
    public static class Utility
    {
        /// <summary>Deletes the generic files' meta file, so that the next GetConfig fetches them again; returns its path.</summary>
        public static string DeleteSISGenericFilesMetaFile()
        {
            string path = ConfigFile.PathOf("SISGenericFilesMeta.xml");
            File.Delete(path);
            return path;
        }

        /// <summary>Keeps configuration data received from the server as config\fileName (an ArrayOfT_Config document).</summary>
        public static void KeepConfigData(string fileName, T_Config[] configData)
        {
            Directory.CreateDirectory(ConfigFile.ConfigDirectory);
            using (FileStream stream = File.Create(ConfigFile.PathOf(fileName)))
            {
                new XmlSerializer(typeof(T_Config[])).Serialize(stream, configData);
            }
        }

        /// <summary>The configuration data kept as config\fileName.</summary>
        public static T_Config[] ReadConfigData(string fileName)
        {
            using (FileStream stream = File.OpenRead(ConfigFile.PathOf(fileName)))
            {
                return (T_Config[])new XmlSerializer(typeof(T_Config[])).Deserialize(stream);
            }
        }

        public static string Base64DecodeUTF8(string s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        /// <summary>Parses a decimal written with either the current culture's or the invariant separator; 0 when it is none.</summary>
        public static decimal LocalizedDecimalTryParse(string s)
        {
            decimal value;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out value)) return value;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out value)) return value;
            return 0m;
        }
    }
}
