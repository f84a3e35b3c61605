/*
 * Groups a pipe name and session id with an optional user name, a verification flag, a response
 * and a problem result.
 */
using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.Pipe;

public sealed record SignerTrayAnswer(
    string PipeName,
    string Sid,
    string? UserName,
    bool Verified,
    SignerResponse? Response,
    SignatureResult? Problem);
