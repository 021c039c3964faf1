// Stand-in for the action module: the agent keeps and shows its action tasks and runs none, so only the base's CleanUp is called.
using System;
using dradaria.agent.framework;

namespace dradaria.agent.module.action
{
    public class Action : NBaseModule
    {
        public override DTOResponse Execute(DTORequest request)
        {
            throw new NotSupportedException("The agent runs no action task, so the action module stand-in executes none.");
        }
    }
}
