using System;

namespace dradaria.agent.framework.util
{
    public class LogFileUploader
    {
        public void UploadLogs()
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
