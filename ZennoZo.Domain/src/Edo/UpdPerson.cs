using System.Linq;
using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Edo;

/// <summary>Лицо, подписывающее документ (квитанцию/акт о форматно-логическом контроле).</summary>
public sealed record UpdPerson(string Surname, string Name, string? Patronymic, string Position)
{
    /// <summary>В УПД подписант задаётся одной строкой «Фамилия Имя Отчество»; без имени используется фамилия.</summary>
    public static UpdPerson Parse(string fullName, string position)
    {
        // Repeated or edge spaces produce no empty parts, so a blank or whitespace-only name
        // yields zero parts.
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            throw new DomainException("upd.signer_required", "A signer needs a name.");
        // A single word fills both Surname and Name. Every word after the second joins the
        // patronymic: "A B C D" gives patronymic "C D".
        return new UpdPerson(
            parts[0],
            parts.Length > 1 ? parts[1] : parts[0],
            parts.Length > 2 ? string.Join(' ', parts[2..]) : null,
            string.IsNullOrWhiteSpace(position) ? "Уполномоченное лицо" : position.Trim());
    }

    /// <summary>Полное имя одной строкой: «Фамилия Имя Отчество».</summary>
    public string FullName => string.Join(' ', new[] { Surname, Name, Patronymic }.Where(p => !string.IsNullOrWhiteSpace(p)));
}
