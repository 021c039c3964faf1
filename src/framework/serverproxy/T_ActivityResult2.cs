/*
 * Adds device, user, status and message text to the base result, which its XmlInclude lets
 * XmlSerializer handle.
 */
using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_ActivityResult2 : T_ActivityResult
    {
        public string DeviceURI { get; set; }
        public string Username { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
