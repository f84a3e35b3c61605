/*
 * Carries a signing attempt's result: signed with signature bytes, or waiting or failed with a
 * code and message, each built by its matching factory.
 */
namespace ZennoZo.Application.Signing;

public sealed record SignatureResult(SignatureOutcome Outcome, byte[]? Signature = null, string? Code = null, string? Message = null)
{
    public static SignatureResult Ok(byte[] signature) => new(SignatureOutcome.Signed, signature);
    /// <summary>
    /// Waiting is not a failure, and it leaves Signature null like Fail.
    /// </summary>
    public static SignatureResult Waiting(string code, string message) => new(SignatureOutcome.WaitingForSignature, Code: code, Message: message);
    public static SignatureResult Fail(string code, string message) => new(SignatureOutcome.Failed, Code: code, Message: message);
}
