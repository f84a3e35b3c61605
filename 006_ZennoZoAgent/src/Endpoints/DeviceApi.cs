namespace ZennoZo.Agent.Endpoints;

/// <summary>Устройства и сопряжение телефонов.</summary>
public static class DeviceApi
{
    /// <summary>Версия агента, как её видят телефоны, лицензия и резервные копии.</summary>
    public static string AgentVersion { get; } =
        typeof(DeviceApi).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
