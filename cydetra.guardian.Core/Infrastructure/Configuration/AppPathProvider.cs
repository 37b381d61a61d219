/*
 * Where the program keeps its files: the config file, the SQLite database, archive workspaces and
 * safe-deleted entries, all below one root. The root defaults to a folder in the user's local
 * application data and can be given instead, as the tests do with a temporary folder.
 */
namespace cydetra.guardian.Infrastructure.Configuration;

public sealed class AppPathProvider
{
    public AppPathProvider(string? rootPath = null)
    {
        RootPath = rootPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cydetra.guardian");
    }

    public string RootPath { get; }
    public string ConfigFilePath => Path.Combine(RootPath, "settings.json");
    public string DatabasePath => Path.Combine(RootPath, "guardian.db");
    public string WorkspaceRootPath => Path.Combine(RootPath, "workspaces");
    public string RecycleBinPath => Path.Combine(RootPath, "recycle");
}
