/*
 * Immutable record holding a signature value with its key id and algorithm.
 */
using System.Security.Cryptography;

namespace ZennoZo.Licensing;

public sealed record LicenseSignature(string KeyId, string Algorithm, string Value);
