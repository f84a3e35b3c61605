/*
 * Converts a secret to stored form and back; both directions may return null.
 */
namespace ZennoZo.Application.Mercury;

public interface IMercurySecretProtector
{
    string? Protect(string secret);
    string? Unprotect(string? stored);
}
