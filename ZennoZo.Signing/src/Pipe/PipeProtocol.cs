/*
 * Declares two immutable records: a versioned request naming an operation with optional payload
 * and options, and a versioned response with optional error fields and results.
 */
using System.Collections.Generic;
using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.Pipe;

/// <summary>
/// Only Version and Op are required; IncludeTestSignature defaults to true.
/// </summary>
public sealed record SignerRequest(
    int Version,
    string Op,
    string? Thumbprint = null,
    byte[]? Content = null,
    bool Detached = false,
    bool IncludeTestSignature = true,
    string? Sha256 = null,
    int Length = 0,
    string? Purpose = null);

/// <summary>
/// Every member but Version defaults to null.
/// </summary>
public sealed record SignerResponse(
    int Version,
    string? Error = null,
    string? ErrorCode = null,
    IReadOnlyList<SigningCertificate>? Certificates = null,
    SigningCertificate? Certificate = null,
    SignatureTestReport? Report = null,
    SignatureResult? Result = null,
    string? SignerKind = null,
    string? ServerUser = null);
