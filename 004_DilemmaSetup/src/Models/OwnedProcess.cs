namespace DilemmaSetup.Services;

/// <summary>
/// A running DilemmaAimPC process as ProcessService found it; Path is null when it could not be read.
/// </summary>
public sealed record OwnedProcess(int Id, string Name, string? Path);
