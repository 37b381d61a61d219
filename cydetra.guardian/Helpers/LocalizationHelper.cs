namespace cydetra.guardian.Helpers;

public static class LocalizationHelper
{
    /// <summary>
    /// Returns the string resource for the key, or the key itself, so plain text passes through.
    /// </summary>
    public static string GetString(string key)
    {
        return System.Windows.Application.Current?.TryFindResource(key) as string ?? key;
    }
}
