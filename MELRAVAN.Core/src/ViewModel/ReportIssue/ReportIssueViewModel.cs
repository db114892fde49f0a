/*
 * Submission states and issue categories for reporting a problem.
 */
namespace MELRAVAN.ViewModel.ReportIssue;

public enum ReportIssueState
{
    None = 0,
    Submitting = 1,
    Success = 2,
    Failure = 3,
}

internal enum ReportIssueType
{
    WiFi = 0,
    VPN = 1,
    Other = 2,
}
