namespace dradaria.agent.framework
{
    /// <summary>
    /// The base of every module class in the module DLLs; InstanceFactory creates them with their
    /// public parameterless constructor.
    /// </summary>
    public abstract class NBaseModule
    {
        public abstract DTOResponse Execute(DTORequest request);

        public virtual void CleanUp(DTORequest request)
        {
        }
    }
}
