using ZennoZo.Tray;

// Трей подписи: сервер подписи в сеансе пользователя для службы агента. Значка нет (UI в коде не назван) —
// состояние пишется строкой Describe(), проблемы — в stderr, Ctrl+C — «Выход».
if (!OperatingSystem.IsWindows())
{
    Console.Error.WriteLine("Трей подписи работает только в Windows (учётная запись пользователя, канал с правами доступа).");
    return 1;
}

// Один трей на сеанс пользователя: второй занял бы тот же канал подписи.
using var single = new Mutex(true, @"Local\ZennoZo.Tray", out var first);
if (!first)
{
    Console.Error.WriteLine("Трей подписи уже запущен в этом сеансе.");
    return 0;
}

using var exit = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    exit.Cancel();
};

using var host = new SignerHost();
host.Problem += message => Console.Error.WriteLine(message);
host.EnsureRunning();

var shown = "";
while (!exit.IsCancellationRequested)
{
    var status = host.Describe();
    if (status != shown)
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {shown = status}");
    try
    {
        await Task.Delay(TimeSpan.FromSeconds(5), exit.Token);
    }
    catch (OperationCanceledException)
    {
        break;
    }

    // Повторный вызов для той же учётной записи службы ничего не делает, сменившуюся — подхватывает.
    host.EnsureRunning();
}

return 0;
