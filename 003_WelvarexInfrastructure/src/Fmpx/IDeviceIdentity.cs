namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Криптографічна ідентичність пристрою.
/// </summary>
public interface IDeviceIdentity
{
    /// <summary>Стабільний UUID пристрою.</summary>
    string DeviceUuid { get; }

    /// <summary>Відкритий ключ X.509 SubjectPublicKeyInfo.</summary>
    byte[] PublicKeySpki { get; }

    /// <summary>Підписує повідомлення приватним ключем пристрою.</summary>
    byte[] Sign(byte[] message);
}
