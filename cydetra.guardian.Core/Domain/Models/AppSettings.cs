/*
 * The settings kept in the config file. LanguageCode picks the UI language.
 */
namespace cydetra.guardian.Domain.Models;

public sealed class AppSettings
{
    public string LanguageCode { get; set; } = "de";
}
