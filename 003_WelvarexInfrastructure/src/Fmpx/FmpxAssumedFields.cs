/*
 * Protobuf field numbers used when building and reading the authentication, auth-reply and
 * account-select messages. Each number applies only within its own message, so 7 means the device
 * name in an auth request but the refresh token in AuthOk.
 */
namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Прийняті номери полів protobuf-повідомлень автентифікації та вибору акаунта.
/// </summary>
public static class FmpxAssumedFields
{
    public const int AuthLogin = 4;

    public const int AuthPassword = 5;

    public const int AuthDevicePlatform = 6;

    public const int AuthDeviceName = 7;

    public const int AuthDevicePublicKey = 8;

    public const int AuthOtpCode = 9;

    public const int AuthRefreshToken = 11;

    public const int AuthRefreshTimestampUnix = 12;

    public const int AuthOkRefreshToken = 7;

    public const int AuthOkRefreshExpiresUnix = 8;

    public const int SelectRefreshToken = 5;

    public const int SelectRefreshExpiresUnix = 6;
}
