/*
 * Holds settings with defaults: acceptance submission off, intervals of 30, 120 and 60 seconds,
 * and a product-group map whose keys ignore case.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.XPath;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Regulation;

public sealed class ChestnyZnakSubmissionSettings
{
    public bool SubmitAcceptance { get; set; }
    public int WorkerIntervalSeconds { get; set; } = 30;
    public int UncertainLookupDelaySeconds { get; set; } = 120;
    public int WaitingForSignatureRetrySeconds { get; set; } = 60;
    /// <summary>
    /// Keys compare ordinally ignoring case, so "abc" and "ABC" are one entry; a dictionary
    /// assigned through the setter brings its own comparer instead.
    /// </summary>
    public Dictionary<string, string> ProductGroups { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
