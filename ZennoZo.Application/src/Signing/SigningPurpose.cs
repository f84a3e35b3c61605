namespace ZennoZo.Application.Signing;

/// <summary>
/// Назначение текущей подписи («что подписывается») — окружающее значение вызова, которое читает
/// подписчик (например, чтобы показать его владельцу ключа).
/// </summary>
public static class SigningPurpose
{
	private static readonly AsyncLocal<string?> _current = new();

	/// <summary>Назначение подписи в текущем потоке вызова; <c>null</c> вне <see cref="Use"/>.</summary>
	public static string? Current => _current.Value;

	/// <summary>Задаёт назначение до освобождения возвращённого объекта; затем возвращает прежнее.</summary>
	public static IDisposable Use(string purpose)
	{
		var previous = _current.Value;
		_current.Value = purpose;
		return new Scope(previous);
	}

	private sealed class Scope(string? previous) : IDisposable
	{
		private bool _disposed;

		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			_current.Value = previous;
		}
	}
}
