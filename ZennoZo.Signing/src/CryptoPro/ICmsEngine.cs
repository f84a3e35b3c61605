using System.Security.Cryptography.X509Certificates;

namespace ZennoZo.Signing.CryptoPro;

// Общий интерфейс движков подписи CMS.
public interface ICmsEngine
{
    string Name { get; }

    // Проверяет, что закрытый ключ читается без вопросов к пользователю, до любого диалога.
    void ProbePrivateKey(X509Certificate2 certificate);

    Task<byte[]> SignAsync(X509Certificate2 certificate, string store, byte[] content, bool detached, CancellationToken ct);
}
