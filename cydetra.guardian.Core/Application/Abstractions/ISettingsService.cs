/*
 * Holds the loaded AppSettings in Current; startup calls LoadAsync before opening any dialog.
 */
using cydetra.guardian.Domain.Models;

namespace cydetra.guardian.Application.Abstractions;

public interface ISettingsService
{
    AppSettings Current { get; }
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CancellationToken cancellationToken = default);
}
