using System.Threading;
using System.Threading.Tasks;

namespace ZennoZo.Licensing
{
    /// <summary>
    /// Хранилище копии защищённого состояния лицензии. Отдельно от хранилища таймовой защиты:
    /// сброс одного механизма не должен обнулять другой.
    /// </summary>
    public interface ILicenseAnchorStore
    {
        /// <summary>
        /// Names the store in results, for example "registry-hklm", "registry-hkcu" or "database";
        /// keep the names distinct.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// null means no state is available; the registry store also returns null on access errors.
        /// </summary>
        Task<string?> ReadAsync(CancellationToken ct = default);

        /// <summary>false — запись отвергнута/недоступна. Вызывающий решает, что с этим делать.</summary>
        Task<bool> WriteAsync(string protectedState, CancellationToken ct = default);
    }
}
