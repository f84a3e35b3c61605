namespace ZennoZo.Agent;

/// <summary>Настройки агента (секция <c>Agent</c>).</summary>
public sealed class AgentOptions
{
    /// <summary>Агент работает как служба Windows (данные общие для машины), а не в сессии пользователя.</summary>
    public bool ServiceMode { get; set; }

    /// <summary>Имя агента, как его видят телефоны и журналы.</summary>
    public string? Name { get; set; }

    /// <summary>Каталог данных; пустой — каталог по умолчанию для режима.</summary>
    public string? DataDirectory { get; set; }

    /// <summary>
    /// Каталог данных: заданный явно, иначе общий каталог машины в режиме службы
    /// или локальный каталог пользователя.
    /// </summary>
    public string ResolveDataDirectory() =>
        !string.IsNullOrWhiteSpace(DataDirectory)
            ? Path.GetFullPath(DataDirectory)
            : Path.Combine(Environment.GetFolderPath(ServiceMode
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData), "ZennoZo");
}
