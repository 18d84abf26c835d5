/*
 * Domain alert kinds and approval outcomes; the extra names are aliases that share a value.
 */
namespace Welvarex.Desktop.ViewModels;

public enum DomainAlertKind
{
    ExpiringSoon,
    Expired,
    Blocked,
    Expiring = ExpiringSoon,
    Warning = ExpiringSoon,
}

public enum ApprovalOutcome
{
    Pending,
    Allowed,
    Declined,
    Expired,
    Approved = Allowed,
}
