using System;
using System.Globalization;
using System.Text;

namespace dradaria.agent.framework.util
{
    public static class Utility
    {
        /// <summary>Deletes the generic files' meta file, so that the next GetConfig fetches them again; returns its path.</summary>
        public static string DeleteSISGenericFilesMetaFile()
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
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
