namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's status, as StatusMachine holds it.
    /// </summary>
    public enum AgentStatus
    {
        Stop,
        Ready,
        RecoverFailed,
        TransferTaskUpdated,
        ConfigUpdated
    }
}
