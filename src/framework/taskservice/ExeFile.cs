using System;

namespace dradaria.agent.framework.taskservice
{
    /// <summary>
    /// A file that a remote execution task hands to its module: name, type, length and digest.
    /// </summary>
    [Serializable]
    public class ExeFile
    {
        public ExeFile(string fileName, string fileType, long fileLength, string fileDigest)
        {
            FileName = fileName;
            FileType = fileType;
            FileLength = fileLength;
            FileDigest = fileDigest;
        }

        public string FileName { get; private set; }
        public string FileType { get; private set; }
        public long FileLength { get; private set; }
        public string FileDigest { get; private set; }
    }
}
