/*
 * Maps each configuration type to TypeName.xml in the config folder and reads and writes it with
 * XmlSerializer. Load falls back to a new object when the file is missing or unreadable. Save
 * writes through a temporary file and then moves it into place.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using log4net;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Loads and saves the configuration singletons as XML files in the install tree's config folder
    /// (beside bin: ..\config\TypeName.xml).
    /// </summary>
    public static class ConfigFile
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ConfigFile));

        public static string ConfigDirectory
        {
            // For example, a BaseDirectory of C:\Agent\bin\ resolves to C:\Agent\config, because
            // GetFullPath removes the ".." step.
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "config")); }
        }

        public static string PathOf(string fileName)
        {
            return Path.Combine(ConfigDirectory, fileName);
        }

        /// <summary>Reads the saved configuration of type T; a new T (its defaults) when there is none.</summary>
        public static T Load<T>() where T : new()
        {
            string path = PathOf(typeof(T).Name + ".xml");
            if (File.Exists(path))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed, so a corrupt file yields defaults, and the
                    // next Save overwrites it.
                    Logger.Error("Failed to read configuration file " + path + ", using defaults", e);
                }
            }
            return new T();
        }

        public static void Save(object config)
        {
            string path = PathOf(config.GetType().Name + ".xml");
            // Locking the object keeps two saves of the same configuration from writing the temp
            // file at once.
            lock (config)
            {
                Directory.CreateDirectory(ConfigDirectory);
                string temp = path + ".tmp";
                using (FileStream stream = File.Create(temp))
                {
                    new XmlSerializer(config.GetType()).Serialize(stream, config);
                }
                // The old file is deleted first because File.Move does not overwrite an existing
                // target; a failed serialization throws before this point and leaves the old file
                // untouched.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
        }
    }
}
