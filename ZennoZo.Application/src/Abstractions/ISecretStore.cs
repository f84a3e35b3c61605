namespace ZennoZo.Application.Abstractions;

/// <summary>Credential storage. The production adapter encrypts per-machine (DPAPI); results are never logged.</summary>
public interface ISecretStore
{
    void Store(string name, string value);
    string? Load(string name);
    void Delete(string name);
}
