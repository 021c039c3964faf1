// The first logger a program asks for may come from this assembly (agent.exe /UploadLogs): it configures log4net too.
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config", Watch = true)]
