/*
 * Enumerates the two install modes, Full and DilemmaOnly, with no behaviour attached.
 */
namespace DilemmaSetup.Models;

public enum InstallMode
{
    Full,
    DilemmaOnly
}
