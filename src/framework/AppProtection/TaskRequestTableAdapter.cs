namespace dradaria.agent.framework.AppProtection
{
    /// <summary>
    /// Where application protection reaches the task table: the handler's lookup of a task's request
    /// and its profile update are handed in here.
    /// </summary>
    public class TaskRequestTableAdapter
    {
        public delegate DTORequest GetDTORequestDelegate(int taskID);
        public delegate void UpdateProfilesConfigDelegate();

        private static readonly TaskRequestTableAdapter instance = new TaskRequestTableAdapter();

        public static TaskRequestTableAdapter Instance
        {
            get { return instance; }
        }

        public GetDTORequestDelegate GetDTORequestDelegateTarget { get; set; }
        public UpdateProfilesConfigDelegate UpdateProfilesConfigDelegateTarget { get; set; }
    }
}
