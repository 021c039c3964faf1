namespace dradaria.agent.framework
{
    /// <summary>
    /// An AgentLog that writes to the console.
    /// </summary>
    public class AgentConsoleLogger : AgentLog
    {
        public AgentConsoleLogger(AgentConsoleILogImplementation log) : base(log)
        {
        }
    }
}
