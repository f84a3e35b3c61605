namespace ZennoZo.Signing;

/// <summary>
/// Настройки подписи из конфигурации (секция <see cref="Section"/>).
/// <para>
/// <see cref="Mode"/> - общий режим подписи.
/// </para>
/// </summary>
public sealed class SigningOptions
{
    public const string Section = "Signing";

    /// <summary>Имя named pipe по умолчанию.</summary>
    public const string DefaultPipeName = "ZennoZo.Signer";

    public SigningMode Mode { get; set; }

    /// <summary>
    /// Как оформлять подписанный запрос - не то же самое, что <see cref="Mode"/>: режим выбирает
    /// процесс, который подписывает, а стратегия - то, что получится из подписи.
    /// </summary>
    public SigningStrategy Strategy { get; set; }

    /// <summary>
    /// Хранилища сертификатов; когда пусто - обе витрины.
    /// </summary>
    public string[] Stores { get; set; } = [];

    /// <summary>
    /// Хранилища, по которым шагает подбор: то же, что указано, а пусто - обе витрины.
    /// </summary>
    public IReadOnlyList<string> EffectiveStores =>
        Stores is { Length: > 0 } ? Stores : new[] { "CurrentUser", "LocalMachine" };

    /// <summary>
    /// PIN-код на доступ к сертификату.
    /// </summary>
    public string? Pin { get; set; }

    public bool AllowPinPrompt { get; set; } = true;

    /// <summary>Путь до csptest из КриптоПро CSP.</summary>
    public string? CsptestPath { get; set; } = @"C:\Program Files\Crypto Pro\CSP\csptest.exe";

    /// <summary>Имя pipe.</summary>
    public string PipeName { get; set; } = DefaultPipeName;

    /// <summary>
    /// Сколько ждать, пока на pipe кто-то ответит, в миллисекундах.
    /// </summary>
    public int PipeConnectTimeoutMilliseconds { get; set; } = 2000;

    /// <summary>
    /// Сколько ждать всего запроса - соединение, подпись, ответ.
    /// </summary>
    public int PipeRequestTimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// Режим по имени из конфигурации; <c>false</c> - имя пустое или неизвестное, а не тихое «Auto».
    /// </summary>
    public static bool TryParseMode(string? text, out SigningMode mode)
    {
        // Auto is set first so that a blank name leaves Auto in mode. Enum.TryParse accepts
        // numeric text, so IsDefined is what rejects a number like "7". In that case mode still
        // holds that value while the result is false.
        mode = SigningMode.Auto;
        return !string.IsNullOrWhiteSpace(text)
               && Enum.TryParse(text.Trim(), ignoreCase: true, out mode)
               && Enum.IsDefined(mode);
    }

    /// <summary>
    /// <c>Auto</c> превращается по факту запуска: службе - <c>Tray</c>, процессу пользователя -
    /// <c>Local</c>.
    /// </summary>
    public static SigningMode Resolve(SigningMode mode, bool serviceMode)
        => mode != SigningMode.Auto
            ? mode
            : (serviceMode ? SigningMode.Tray : SigningMode.Local);
}
