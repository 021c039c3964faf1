namespace dradaria.agent.framework.rpc
{
    /// <summary>The server links whose sessions the handlers follow.</summary>
    public enum ServerProxyType
    {
        HTTPS,
        AssetDisco,
        InterfaceDisco,
        Type4Appliance
    }
}
