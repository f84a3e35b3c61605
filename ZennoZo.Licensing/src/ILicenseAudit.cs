using System.Threading;
using System.Threading.Tasks;

namespace ZennoZo.Licensing
{
    /// <summary>
    /// Audit failures must never grant access; the policy decision stays with the caller.
    /// </summary>
    public interface ILicenseAudit
    {
        /// <summary>
        /// Только пишет в журнал аудита. Сбой записи не должен приводить к допуску: вызывающий
        /// решает, что делать при политике, требующей аудита.
        /// </summary>
        Task WriteAsync(string actor, string action, object details, CancellationToken ct = default);
    }
}
namespace ZennoZo.Licensing
{
    /// <summary>
    /// Стабильный идентификатор установки.
    /// </summary>
    public interface ILicenseInstallation
    {
        string InstallationId { get; }
    }
}
