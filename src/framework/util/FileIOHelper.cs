using System;
using dradaria.agent.util;

namespace dradaria.agent.framework.util
{
    public static class FileIOHelper
    {
        public static string FileVersion(string path)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public static bool DirectoryExists(WNetConnection connection, string path)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public static void CreateDiretory(WNetConnection connection, string path)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public static void Copy(WNetConnection connection, string source, string destination)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
