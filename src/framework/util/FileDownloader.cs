using System;

namespace dradaria.agent.framework.util
{
    public static class FileDownloader
    {
        public static void DownloadFromServer(string downloadPath, string localFile)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }

        public static void Download(string uri, string localFile)
        {
            throw new NotImplementedException("Server link (issue 3)");
        }
    }
}
