/*
 * Holds the app settings in Current and keeps them in step with a JSON config file. LoadAsync
 * creates and writes defaults when the file is missing, falls back to defaults in memory when
 * reading fails, and normalizes the language code. SaveAsync writes Current as indented JSON.
 */
using System.Text.Json;
using cydetra.guardian.Application.Abstractions;
using cydetra.guardian.Domain.Models;
using cydetra.guardian.Infrastructure.Configuration;

namespace cydetra.guardian.Infrastructure.Services;

public sealed class SettingsService : ISettingsService
{
    private readonly AppPathProvider _paths;
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        WriteIndented = true
    };

    public AppSettings Current { get; private set; } = new();

    public SettingsService(AppPathProvider paths)
    {
        _paths = paths;
    }

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.ConfigFilePath))
        {
            Current = new AppSettings();
            await SaveAsync(cancellationToken);
            return Current;
        }

        try
        {
            await using var stream = File.OpenRead(_paths.ConfigFilePath);
            var loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, cancellationToken: cancellationToken);
            Current = loaded ?? new AppSettings();
        }
        catch
        {
            // A malformed or unreadable file is not rewritten here. The defaults stay in memory
            // only until SaveAsync runs.
            Current = new AppSettings();
        }

        // A blank language code becomes "de", and others are trimmed and lower-cased, so " EN "
        // becomes "en". The missing-file branch returns before this step.
        Current.LanguageCode = string.IsNullOrWhiteSpace(Current.LanguageCode) ? "de" : Current.LanguageCode.Trim().ToLowerInvariant();
        return Current;
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_paths.RootPath);
        // File.Create truncates any existing file before the new content is written.
        await using var stream = File.Create(_paths.ConfigFilePath);
        await JsonSerializer.SerializeAsync(stream, Current, _serializerOptions, cancellationToken);
    }
}
