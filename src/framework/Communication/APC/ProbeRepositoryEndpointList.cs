using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.Communication.APC
{
    /// <summary>
    /// The probe repository servers, as ApplianceConfig keeps them.
    /// </summary>
    [Serializable]
    public class ProbeRepositoryEndpointList : List<ProbeRepositoryEndpoint>
    {
        /// <summary>Replaces the list with the given endpoints; true when that changed it.</summary>
        public bool SetRange(List<ProbeRepositoryEndpoint> endpoints)
        {
            bool wasChanged = endpoints.Count != Count;
            for (int i = 0; !wasChanged && i < Count; i++)
            {
                wasChanged = !this[i].Equals(endpoints[i]);
            }
            Clear();
            AddRange(endpoints);
            return wasChanged;
        }
    }
}
