using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZennoZo.Licensing
{
    public interface ILicenseRepository
    {
        /// <summary>
        /// Reads every stored license record.
        /// </summary>
        Task<IReadOnlyList<StoredLicense>> ListAsync(CancellationToken ct = default);

        /// <summary>
        /// false — НЕ вставлено, потому что такая запись уже есть. Вызывающему не нужно знать,
        /// какой поставщик БД используется. Любой иной сбой пробрасывается наружу.
        /// </summary>
        Task<bool> InsertAsync(StoredLicense licence, CancellationToken ct = default);

        /// <summary>
        /// Returns the protected state text, or null if none is stored.
        /// </summary>
        Task<string?> ReadStateAsync(CancellationToken ct = default);

        /// <param name="at">Момент записи состояния.</param>
        Task WriteStateAsync(string protectedState, DateTimeOffset at, CancellationToken ct = default);
    }
}
