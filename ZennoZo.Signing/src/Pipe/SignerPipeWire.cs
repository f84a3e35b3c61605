/*
 * One message is framed per call. WriteAsync serializes with the web JSON defaults (camelCase
 * names, case-insensitive reading), then writes the 4-byte length, the body and a flush. ReadAsync
 * mirrors it: it reads exactly 4 bytes, checks the length, then reads exactly that many bytes and
 * deserializes them.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace ZennoZo.Signing.Pipe;

/// <summary>
/// Кадр протокола канала подписи: длина (4 байта, little-endian) и JSON сообщения в UTF-8.
/// </summary>
internal static class SignerPipeWire
{
    /// <summary>Больше кадр не бывает: подписываемые документы — единицы мегабайт.</summary>
    private const int MaxFrame = 64 * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(body, ct);
        // The flush pushes the frame out at once, so the other side is not left waiting for a
        // partly buffered message.
        await stream.FlushAsync(ct);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A zero, negative or larger than 67,108,864 byte length is rejected before the body
        // buffer is allocated, so a corrupt header cannot force a huge allocation.
        if (length is <= 0 or > MaxFrame) throw new InvalidDataException($"кадр канала подписи длиной {length} байт");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct);
        // A body that is the JSON literal null deserializes to null and is turned into an error
        // here.
        return JsonSerializer.Deserialize<T>(body, Json) ?? throw new InvalidDataException("пустое сообщение канала подписи");
    }
}
