using System;

namespace dradaria.agent.util
{
    public class WNetConnection
    {
        public WNetConnection(string userName, string password, string remoteName)
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public void Connect()
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }

        public void Disconnect()
        {
            throw new NotImplementedException("Integrations and helpers (issue 5)");
        }
    }
}
