using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZennoZo.Licensing
{
    /// <summary>
    /// Точка в той же базе, что и сами лицензии. Не лежит в пользовательском профиле и не зависит
    /// от реестра. Слабее против человека с правом удалить строки БД.
    /// </summary>
    public sealed class DatabaseLicenseAnchorStore : ILicenseAnchorStore
    {
        private readonly ILicenseRepository repository;
        private readonly TimeProvider time;

        public DatabaseLicenseAnchorStore(ILicenseRepository repository, TimeProvider time)
        {
            this.repository = repository;
            this.time = time;
        }

        /// <inheritdoc />
        public string Name => "database";

        /// <inheritdoc />
        public async Task<string?> ReadAsync(CancellationToken ct = default)
            => await this.repository.ReadStateAsync(ct);

        /// <inheritdoc />
        public async Task<bool> WriteAsync(string protectedState, CancellationToken ct = default)
        {
            // The timestamp comes from the injected TimeProvider, so tests can fix it. Repository
            // failures propagate, so true only means the call returned without throwing.
            await this.repository.WriteStateAsync(protectedState, this.time.GetUtcNow(), ct);
            return true;
        }
    }
}
