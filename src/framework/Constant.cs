namespace dradaria.agent.framework
{
    public class Constant
    {
        /// <summary>The states of a task's scan result.</summary>
        public enum eCategoryState
        {
            Normal = 1,
            Warning = 2,
            Failed = 3,
            MisConfigured = 6,
            UnableToConnect = 8,
            Unknown = 9
        }
    }
}
