using System;

namespace dradaria.agent.controller
{
    /// <summary>
    /// Starts, stops and uninstalls the agent's controller layer.
    /// </summary>
    public class AgentController
    {
        public void start()
        {
            throw new NotImplementedException("Start and join (issue 6)");
        }

        public void stop()
        {
            throw new NotImplementedException("Start and join (issue 6)");
        }

        public void Uninstall()
        {
            throw new NotImplementedException("Start and join (issue 6)");
        }
    }
}
