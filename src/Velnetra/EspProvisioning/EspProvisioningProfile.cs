namespace Velnetra.EspProvisioning;

/// <summary>ESP 串口身份：芯片型号、主机名与 MAC 地址。</summary>
public sealed record EspSerialIdentity(
    string Chip,
    string Hostname,
    string MacAddress);

/// <summary>ESP 设备连接的一个 TCP 服务端设置。</summary>
public sealed record ServerEndpointSettings(
    bool Enabled,
    string Host,
    ushort Port);

/// <summary>ESP 的本地与远程服务端设置。</summary>
public sealed record DeviceNetworkSettings(
    ServerEndpointSettings LocalServer,
    ServerEndpointSettings RemoteServer);

/// <summary>ESP 的网络配置与连接状态。</summary>
public sealed record EspProvisioningProfile(
    bool Configured,
    string Ssid,
    bool PasswordPresent,
    string Password,
    byte PreferredChannel,
    string PreferredBssid,
    DeviceNetworkSettings Servers,
    bool AccessPointConnected,
    bool ServerSocketConnected);
