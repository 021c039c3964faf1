namespace dradaria.agent.framework.util
{
    public delegate void ExecuteTaskDelegate(object arg);
}
