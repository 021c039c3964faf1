/*
 * Wraps a log4net ILog and passes each level, its enabled flag and the format variants straight
 * through, so a subclass such as AgentConsoleLogger only has to choose which ILog it hands to the
 * constructor.
 */
using System;
using log4net;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's logger: hands every call on to the log4net ILog it wraps.
    /// </summary>
    public class AgentLog
    {
        /// <summary>
        /// This is protected so that subclasses can reach the wrapped ILog directly.
        /// </summary>
        protected ILog log;

        public AgentLog(ILog log)
        {
            this.log = log;
        }

        /// <summary>
        /// Callers test these before building messages, as in the controller's IsInfoEnabled
        /// checks, so a disabled level costs no string concatenation.
        /// </summary>
        public bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
        public bool IsInfoEnabled { get { return log.IsInfoEnabled; } }
        public bool IsWarnEnabled { get { return log.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return log.IsErrorEnabled; } }
        public bool IsFatalEnabled { get { return log.IsFatalEnabled; } }

        public void Debug(object message) { log.Debug(message); }
        public void Info(object message) { log.Info(message); }
        public void Warn(object message) { log.Warn(message); }
        public void Error(object message) { log.Error(message); }
        public void Error(object message, Exception exception) { log.Error(message, exception); }
        public void Fatal(object message) { log.Fatal(message); }
        public void Fatal(object message, Exception exception) { log.Fatal(message, exception); }

        public void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }
        public void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }
        public void WarnFormat(string format, params object[] args) { log.WarnFormat(format, args); }
        public void ErrorFormat(string format, params object[] args) { log.ErrorFormat(format, args); }
    }
}
