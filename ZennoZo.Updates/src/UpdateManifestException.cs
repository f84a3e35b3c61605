namespace ZennoZo.Updates;

/// <summary>Манифест обновления не прошёл проверку. Текст сообщения показывается пользователю как есть.</summary>
public sealed class UpdateManifestException(string message) : Exception(message)
{
}
