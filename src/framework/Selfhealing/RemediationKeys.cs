namespace dradaria.agent.framework.Selfhealing
{
    /// <summary>Self-healing status values reported to the server, and the self-healing type that restarts a service.</summary>
    public static class RemediationKeys
    {
        public const string SH_MAXRETRIESREACHED = "MaxRetriesReached";
        public const string SH_SUCCESS = "Success";
        public const string SH_FAILED = "Failed";
        public const string SH_RESTARTSERVICE = "restartservice";
    }
}
