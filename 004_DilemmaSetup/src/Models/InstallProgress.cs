/*
 * Immutable progress report: status, detail text, optional percentage and an error flag.
 */
namespace DilemmaSetup.Models;

public sealed record InstallProgress(
    string Status,
    string Detail,
    double? Percent,
    bool IsError = false
);
