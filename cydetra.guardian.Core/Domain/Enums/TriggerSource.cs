/*
 * What started a journal job; the CSV export writes its name.
 */
namespace cydetra.guardian.Domain.Enums;

public enum TriggerSource
{
    Manual,
    FileSystem
}
