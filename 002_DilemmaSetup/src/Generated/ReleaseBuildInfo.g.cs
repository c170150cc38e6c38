namespace DilemmaSetup.Generated;

internal static class ReleaseBuildInfo
{
    public const string AppVersion = "1.15.2";
    public const string DisplayVersion = "1.15.2";
    public const int SetupRevision = 1;
}
