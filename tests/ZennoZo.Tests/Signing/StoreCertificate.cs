using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZennoZo.Tests.Signing;

/// <summary>
/// A throw-away RSA certificate with its private key in CurrentUser\My (X509Store works there on
/// every OS); removed again on Dispose. Thumbprint is what the signers take.
/// </summary>
public sealed class StoreCertificate : IDisposable
{
    public X509Certificate2 Certificate { get; }
    public string Thumbprint => Certificate.Thumbprint;

    public StoreCertificate(string name = "ZennoZo test signer", DateTimeOffset? notAfter = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(
            $"CN={name} {Guid.NewGuid():N}, OID.1.2.643.100.4=7700000000, O=ZennoZo Test",
            key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), notAfter ?? DateTimeOffset.UtcNow.AddYears(1));
        Certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(Certificate);
    }

    public void Dispose()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(Certificate);
        Certificate.Dispose();
    }
}
