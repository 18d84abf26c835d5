namespace Welvarex.Application.Services;

public enum AttachmentRisk { Normal, Suspicious, Dangerous }

/// <summary>The verdict on an attachment; Reason is null for a normal file.</summary>
public sealed record AttachmentSafetyResult(AttachmentRisk Risk, string? Reason)
{
    /// <summary>Anything but a normal file asks the user before it is opened.</summary>
    public bool RequiresConfirmation => Risk != AttachmentRisk.Normal;
}
