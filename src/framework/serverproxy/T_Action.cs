/*
 * An XML-serialized remediation action with an optional id, name, type and parameters, as returned
 * by getRemediationTaskList.
 */
using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Central server contract type (XmlSerializer document).</summary>
    [Serializable]
    public class T_Action
    {
        public int? ActionID { get; set; }
        public string ActionName { get; set; }
        public string ActionType { get; set; }
        public T_Parameter[] Parameters { get; set; }
    }
}
