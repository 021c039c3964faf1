using System.IO;
using System.Net;
using dradaria.agent.framework.rpc;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Downloads files over HTTP(S) through the configured proxy; a failed download throws.
    /// </summary>
    public static class FileDownloader
    {
        /// <summary>GETs {server}/{downloadPath} from the central server.</summary>
        public static void DownloadFromServer(string downloadPath, string localFile)
        {
            Download(ServerProxy.ServerUrl(ServerConfig.Instance.ServerIP) + "/" + downloadPath.TrimStart('/'), localFile);
        }

        /// <summary>GETs the URI into localFile, creating its folder.</summary>
        public static void Download(string uri, string localFile)
        {
            string path = Path.GetFullPath(localFile.Replace('\\', Path.DirectorySeparatorChar));
            using (WebResponse response = ServerProxy.NewRequest(uri, "GET").GetResponse())
            using (Stream source = response.GetResponseStream())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream target = File.Create(path))
                {
                    source.CopyTo(target);
                }
            }
        }
    }
}
