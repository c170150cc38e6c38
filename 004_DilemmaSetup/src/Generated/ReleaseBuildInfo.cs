/*
 * Compile-time constants for the app version strings, release tag and setup revision numbers.
 */
namespace DilemmaSetup.Generated;
internal static class ReleaseBuildInfo
{
    public const string AppVersion = "1.15.2";
    public const string DisplayVersion = "1.15.2";
    public const string ReleaseTag = "aim-v1.15.2";
    public const int SetupRevision = 8;
    public const int RequiredSetupRevision = 2;
}
