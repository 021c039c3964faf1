// Stand-in for the Veritas discovery: the job's folder is searched for backup job logs as the Veritas scan does.
namespace dradaria.agent.module.veritas
{
    public class VeritasDiscovery : Veritas
    {
    }
}
