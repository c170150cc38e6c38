/*
 * A progress report with a status, detail, optional percentage and error flag.
 */
namespace DilemmaSetup.Models;

public sealed record InstallProgress(string Status, string Detail, double? Percent, bool IsError = false);
