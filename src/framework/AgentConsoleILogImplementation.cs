using System;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// A log4net ILog that writes every level to the console, in a repository of its own, for the test harnesses.
    /// </summary>
    public class AgentConsoleILogImplementation : LogImpl
    {
        public AgentConsoleILogImplementation() : base(CreateConsoleLogger())
        {
        }

        private static ILogger CreateConsoleLogger()
        {
            Hierarchy repository = (Hierarchy)LogManager.CreateRepository("AgentConsole-" + Guid.NewGuid());
            ConsoleAppender appender = new ConsoleAppender();
            appender.Layout = new PatternLayout("%date %-5level - %message%newline");
            appender.ActivateOptions();
            BasicConfigurator.Configure(repository, appender);
            return repository.GetLogger("AgentConsole");
        }
    }
}
