namespace ZennoZo.Domain.Outbound;

/// <summary>
/// A stop of an outbound task: the destination random point and its planned lines.
/// (Mutable status, vehicle binding and per-line received quantities live in
/// OutboundTask's JSON documents, not here.) The optional Documents[] carry the
/// source-document references (1C: ЭтоРасходныйОрдерТовары / ДатаОтгрузки /
/// НомерСчетФактуры) — descriptors, never stock operations; Documents == null means
/// the create request never carried the key (a full re-publish may still send []).
/// </summary>
public sealed record StopSpec(
    int Sequence, Party Destination, IReadOnlyList<OutboundLineSpec> Lines,
    IReadOnlyList<SourceDocumentRef>? Documents = null);
