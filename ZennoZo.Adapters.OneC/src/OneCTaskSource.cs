/*
 * Fetches the open scanner tasks with one GET on the relative path "tasks" of the injected client.
 * It reads the body as a JSON array of TaskDto and maps each item through OneCWire.ToTask,
 * dropping the ones it rejects. Any transport, status or parse failure surfaces as
 * TaskSourceUnavailableException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ZennoZo.Application.Abstractions;

namespace ZennoZo.Adapters.OneC;

/// <summary>
/// Чтение заданий сканера из HTTP-сервиса 1С: <c>GET tasks</c>. Любой сбой — <see cref="TaskSourceUnavailableException"/>,
/// а не пустой список.
/// </summary>
internal sealed class OneCTaskSource(HttpClient http)
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public async Task<IReadOnlyList<SourceTask>> GetOpenTasksAsync(CancellationToken ct = default)
    {
        HttpResponseMessage response;
        try
        {
            response = await http.GetAsync("tasks", ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // A timeout arrives as TaskCanceledException while the caller's token is not
            // cancelled, so it is reported as unavailable. A cancellation the caller asked for is
            // not caught and propagates.
            throw new TaskSourceUnavailableException($"1С недоступна: {e.Message}", e);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new TaskSourceUnavailableException($"1С ответила {(int)response.StatusCode} на /tasks");

            List<TaskDto>? tasks;
            try { tasks = await response.Content.ReadFromJsonAsync<List<TaskDto>>(Json, ct); }
            catch (JsonException e) { throw new TaskSourceUnavailableException($"1С вернула не JSON на /tasks: {e.Message}", e); }

            // A literal JSON null body gives an empty list rather than an error.
            return (tasks ?? []).Select(OneCWire.ToTask).OfType<SourceTask>().ToList();
        }
    }
}
