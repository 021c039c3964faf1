using System.Runtime.CompilerServices;

[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config", Watch = true)]
[assembly: InternalsVisibleTo("ControllerMain")]
[assembly: InternalsVisibleTo("TestMain")]
[assembly: InternalsVisibleTo("agent.tests")]
