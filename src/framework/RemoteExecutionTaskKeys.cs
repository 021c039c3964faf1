namespace dradaria.agent.framework
{
    /// <summary>
    /// Values of the remote execution results reported to the server.
    /// </summary>
    public static class RemoteExecutionTaskKeys
    {
        public const string T_ACTIVITY_SUCCESS = "Success";
        public const string T_ACTIVITY_FAILED = "Failed";
        public const string LOCAL_SYSTEM = "LocalSystem";
        public const string REMOTE_EXECUTION_TASK_COMPLETED = "Completed";
        public const string EMPTY_MESSAGE = "";
    }
}
