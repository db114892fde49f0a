/*
 * Outcome of one privileged helper call; UserDeclined marks a dismissed authorization prompt.
 */
namespace MELRAVAN.Daemon.Linux.Privilege;

internal sealed record HelperResult(bool Success, string Message, bool UserDeclined = false);
