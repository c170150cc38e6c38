/*
 * Install modes that SetupCommandLine picks from the --mode argument.
 */
namespace DilemmaSetup.Models;

public enum InstallMode
{
    Full,
    DilemmaOnly,
}
