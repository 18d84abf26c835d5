namespace Welvarex.Infrastructure.Fmpx;

/// <summary>Прапорці заголовка кадру FMPX.</summary>
[Flags]
public enum FmpxFlags : byte
{
    /// <summary>
    /// Bit values, so Response | Error gives 3.
    /// </summary>
    None = 0,
    Response = 1,
    Error = 2,
}

/// <summary>Коди операцій кадру FMPX.</summary>
public enum FmpxOpcode : ushort
{
    /// <summary>
    /// Values are grouped in numeric ranges by area, but listing order doesn't follow numeric order
    /// (LoginApproval* at 280 sits after 291). Add new codes by number and check that no value
    /// repeats, since C# accepts duplicate enum values silently.
    /// </summary>
    Hello = 1,
    HelloAck = 2,
    Auth = 3,
    AuthOk = 4,
    Ping = 5,
    Pong = 6,
    Error = 7,
    Goodbye = 8,
    Sync = 16,
    Ack = 17,
    MailNew = 18,
    FetchMail = 32,
    SendMail = 33,
    AttachBegin = 34,
    AttachChunk = 35,
    FetchAttachment = 36,
    AttachData = 37,
    SessionInfo = 48,
    SessionRevoked = 49,
    SessionExpired = 50,
    ReauthRequired = 51,
    RecoveryStart = 54,
    RecoveryFinish = 55,
    LoginApprovalStatus = 56,
    RegisterInfo = 57,
    RegisterStart = 58,
    RegisterStatus = 59,
    ChangePassword = 256,
    ChangePasswordResult = 257,
    Status2Fa = 272,
    Enable2Fa = 273,
    Confirm2Fa = 274,
    Disable2Fa = 275,
    Verify2Fa = 276,
    GetRecoveryEmail = 288,
    RequestRecoveryEmail = 289,
    ConfirmRecoveryEmail = 290,
    RemoveRecoveryEmail = 291,
    LoginApprovalList = 280,
    LoginApprovalDecide = 281,
    LoginApprovalPush = 282,
    AccountSelect = 352,
    AccountDeselect = 353,
    OutboxSubmit = 512,
    OutboxStatus = 513,
    OutboxList = 514,
    OutboxRetry = 515,
    OutboxCancel = 516,
    SendLimitsGet = 517,
    SenderIdentitiesList = 518,
    OutboxStatusChanged = 528,
    SubGet = 1024,
    SubPlansList = 1025,
    SubChanged = 1040,
    PaySessionCreate = 1280,
    PayStatusGet = 1281,
    PayHistory = 1282,
    PayTransactions = 1284,
    PayCancelSubscription = 1285,
    DomainInfoGet = 1056,
    DomainRenewCreate = 1057,
    PayStatusChanged = 1296,
}

/// <summary>Порушення формату кадру.</summary>
public enum FmpxViolation
{
    /// <summary>
    /// BadMagic is zero, so a default FmpxViolation reads as BadMagic.
    /// </summary>
    BadMagic = 0,
    BadVersion = 1,
    BadFlags = 2,
    FrameTooBig = 3,
}
