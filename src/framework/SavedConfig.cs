using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// A configuration singleton kept as an XML file in out/config: loaded on first use (defaults where no
    /// file exists), written by Save().
    /// </summary>
    [Serializable]
    public abstract class SavedConfig<T> where T : SavedConfig<T>, new()
    {
        private static T instance;
        private static readonly object instanceLock = new object();

        public static T Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null) instance = ConfigFile.Load<T>();
                    return instance;
                }
            }
        }

        public void Save()
        {
            ConfigFile.Save(this);
        }
    }
}
