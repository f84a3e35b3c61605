using System;

namespace ZennoZo.Domain.Etrn;

/// <summary>
/// One title as stored and as journalled.
///
/// <para>
/// <paramref name="Xml"/> and <paramref name="Signature"/> are the wire bytes, verbatim.
/// </para>
/// <para>
/// <paramref name="XmlSha256"/> covers <paramref name="Xml"/>; <paramref name="CertificateThumbprint"/>
/// covers <paramref name="Signature"/>.
/// </para>
/// </summary>
public sealed record EtrnTitleState(
    EtrnTitleKind Kind,
    EtrnTitleOrigin Origin,
    string FileName,
    byte[] Xml,
    string XmlSha256,
    byte[] Signature,
    string CertificateThumbprint,
    EtrnTitleStatus Status,
    string? ProviderTitleId,
    string? ProviderStatus,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SignedAt,
    DateTimeOffset? SubmittedAt,
    DateTimeOffset? SettledAt,
    int Attempts,
    DateTimeOffset? NextAttemptAt,
    string? LastError);

/// <summary>One row of the journal.</summary>
public sealed record EtrnEvent(
    int Seq,
    DateTimeOffset At,
    EtrnEventKind Kind,
    EtrnTitleKind? Title,
    string Actor,
    string Detail);

/// <summary>A reference to one line of a transport document, by stop sequence and line number.</summary>
public sealed record TransportDocumentLine(int StopSequence, int LineNo);
