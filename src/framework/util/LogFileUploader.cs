using System;
using System.IO;
using System.Net;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Uploads every file of the log folder (..\log beside the programs) to the FTP folder that
    /// ApplianceConfig.LogUploadUri names (ftp://user:password@host:port/folder/).
    /// </summary>
    public class LogFileUploader
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(LogFileUploader)));

        public void UploadLogs()
        {
            string uri = ApplianceConfig.Instance.LogUploadUri;
            if (string.IsNullOrEmpty(uri))
            {
                throw new InvalidOperationException("No LogUploadUri is set in ApplianceConfig.");
            }
            UriBuilder folder = new UriBuilder(uri);
            NetworkCredential credential = new NetworkCredential(Uri.UnescapeDataString(folder.UserName), Uri.UnescapeDataString(folder.Password));
            folder.UserName = folder.Password = "";
            if (!folder.Path.EndsWith("/")) folder.Path += "/";
            string logDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "log"));
            foreach (string file in Directory.GetFiles(logDirectory))
            {
                Upload(file, new Uri(folder.Uri, Uri.EscapeDataString(Path.GetFileName(file))), credential);
            }
        }

        private static void Upload(string file, Uri target, NetworkCredential credential)
        {
            if (Logger.IsInfoEnabled) Logger.InfoFormat("Uploading {0} to {1}", file, target);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(target);
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = credential;
            request.UseBinary = true;
            // The log being written now is read while log4net holds it open.
            using (FileStream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (Stream destination = request.GetRequestStream())
            {
                source.CopyTo(destination);
            }
            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                if (Logger.IsInfoEnabled) Logger.InfoFormat("Uploaded {0}: {1}", file, response.StatusDescription.Trim());
            }
        }
    }
}
