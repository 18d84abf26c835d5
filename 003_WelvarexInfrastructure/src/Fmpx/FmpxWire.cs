namespace Welvarex.Infrastructure.Fmpx;

/// <summary>Коди помилок протоколу.</summary>
public enum FmpxErrorCode
{
    /// <summary>
    /// Zero stays reserved for an absent or unset code.
    /// </summary>
    Unspecified = 0,
    /// <summary>Кадр некоректний за формою.</summary>
    Malformed = 1,
    /// <summary>Потрібна (пере)автентифікація.</summary>
    Unauthenticated = 2,
    /// <summary>Дію заборонено.</summary>
    PermissionDenied = 3,
    RateLimited = 4,
    LimitExceeded = 5,
    NotFound = 6,
    Unsupported = 7,
    Internal = 8,
    Unavailable = 9,
    InvalidArgument = 10,
    Conflict = 11,
    Blocked = 12,
    InternalServerError = Internal,
    ServiceUnavailable = Unavailable,
}

/// <summary>Типи кодування полів у protobuf-повідомленнях.</summary>
public enum WireType
{
    /// <summary>
    /// Values follow the protobuf wire-type numbers; 3 and 4 have no member here.
    /// </summary>
    Varint = 0,
    Fixed64 = 1,
    LengthDelimited = 2,
    Fixed32 = 5,
}
