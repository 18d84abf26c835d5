using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// This install's identity in the FMPX identity-binding protocol: a stable
/// device UUID plus a P-256 key pair. The key is a proof-of-possession
/// credential only; it is never the mail signing key.
/// </summary>
public sealed class DeviceIdentity : IDeviceIdentity, IDisposable
{
    private readonly ECDsa _key;

    public DeviceIdentity(string deviceUuid, ECDsa key)
    {
        DeviceUuid = deviceUuid;
        _key = key;
        // The SPKI is exported once, and the property returns that same array on every read.
        PublicKeySpki = key.ExportSubjectPublicKeyInfo();
    }

    public string DeviceUuid { get; }
    public byte[] PublicKeySpki { get; }

    /// <summary>DER-format ECDSA-SHA256 signature, as the binding API expects.</summary>
    public byte[] Sign(byte[] message) =>
        _key.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    /// <summary>PKCS#8 private key, for persistence in the secure store.</summary>
    public byte[] ExportPkcs8() => _key.ExportPkcs8PrivateKey();

    /// <summary>
    /// Creates a fresh identity. <paramref name="deviceUuid"/> is supplied by
    /// the caller (which decides whether to use a hardware UUID or a random
    /// one); when omitted a random GUID is used.
    /// </summary>
    public static DeviceIdentity Create(string? deviceUuid = null)
    {
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The "D" format gives 32 hex digits in 8-4-4-4-12 hyphenated groups, lowercased so stored
        // IDs keep one case.
        return new DeviceIdentity(deviceUuid ?? Guid.NewGuid().ToString("D").ToLowerInvariant(), ecdsa);
    }

    public void Dispose() => _key.Dispose();
}

/// <summary>
/// Loads the device identity from the secure store, creating it on first use.
/// Cached after the first access, so the secure store is read only once a
/// session.
/// </summary>
public sealed class DeviceIdentityStore
{
    // Secure-store entry names.
    public const string KeyEntry = "Welvarex/fmpx/device-key";
    public const string UuidEntry = "Welvarex/fmpx/device-uuid";
    public const string UuidSourceEntry = "Welvarex/fmpx/device-uuid-source";

    private const string SourceHardware = "hwid";
    private const string SourceRandom = "random";

    private readonly ISecureStorage _secrets;
    private readonly IHardwareId? _hardware;
    private IDeviceIdentity? _cached;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DeviceIdentityStore(ISecureStorage secrets, IHardwareId? hardware = null)
    {
        _secrets = secrets;
        _hardware = hardware;
    }

    public async Task<IDeviceIdentity> GetAsync(CancellationToken cancellationToken)
    {
        if (_cached is not null) return _cached;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The second check runs under the gate, so concurrent first callers build only one
            // identity. The earlier check skips the gate once one is cached.
            if (_cached is not null) return _cached;
            var uuid = await _secrets.GetAsync(UuidEntry).ConfigureAwait(false);
            var keyText = await _secrets.GetAsync(KeyEntry).ConfigureAwait(false);
            // Both entries must be non-empty. If either is missing, a new key and UUID are created
            // and stored over the old entries.
            if (!string.IsNullOrEmpty(uuid) && !string.IsNullOrEmpty(keyText))
            {
                try
                {
                    var key = ECDsa.Create();
                    // The key is stored as base64 PKCS#8. Bad base64 throws FormatException and a
                    // bad key throws CryptographicException, and the catch below handles both.
                    key.ImportPkcs8PrivateKey(Convert.FromBase64String(keyText), out _);
                    // Adoption replaces only the UUID. The loaded key is kept.
                    uuid = await AdoptHardwareUuidAsync(uuid).ConfigureAwait(false);
                    return _cached = new DeviceIdentity(uuid, key);
                }
                catch (Exception ex) when (ex is CryptographicException or FormatException)
                {
                    // The stored key is unreadable: create a fresh identity
                    // with a random UUID.
                    var fresh = await CreateAndStoreAsync(useHardware: false).ConfigureAwait(false);
                    return _cached = fresh;
                }
            }
            var identity = await CreateAndStoreAsync(useHardware: true).ConfigureAwait(false);
            return _cached = identity;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces the identity with a fresh one, used after the server
    /// revokes this device. The key regenerates alongside the UUID.
    /// </summary>
    public async Task ResetAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A reset never reads the hardware UUID, so the replacement always gets a random GUID.
            _cached = await CreateAndStoreAsync(useHardware: false).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A stored UUID without a source marker is upgraded to the hardware UUID
    /// when the hardware read succeeds. Once a source marker is stored, the
    /// stored UUID is authoritative and is never re-checked against live
    /// hardware.
    /// </summary>
    private async Task<string> AdoptHardwareUuidAsync(string storedUuid)
    {
        // Any stored marker stops the upgrade, whether it is "random" or "hwid".
        if (await _secrets.GetAsync(UuidSourceEntry).ConfigureAwait(false) != null)
            return storedUuid;
        var hardwareUuid = _hardware?.GetDeviceUuid();
        if (hardwareUuid is null) return storedUuid;
        // The UUID is written before the marker. If the marker write fails, the next load tries
        // the upgrade again.
        await _secrets.SetAsync(UuidEntry, hardwareUuid).ConfigureAwait(false);
        await _secrets.SetAsync(UuidSourceEntry, SourceHardware).ConfigureAwait(false);
        return hardwareUuid;
    }

    private async Task<IDeviceIdentity> CreateAndStoreAsync(bool useHardware)
    {
        // This is null when hardware is not requested, when there is no hardware source, or when
        // the read returns null. Create then uses a random GUID, and the marker records "random".
        var hardwareUuid = useHardware ? _hardware?.GetDeviceUuid() : null;
        var identity = DeviceIdentity.Create(hardwareUuid);
        await _secrets.SetAsync(KeyEntry, Convert.ToBase64String(identity.ExportPkcs8()))
            .ConfigureAwait(false);
        await _secrets.SetAsync(UuidEntry, identity.DeviceUuid).ConfigureAwait(false);
        await _secrets
            .SetAsync(UuidSourceEntry, hardwareUuid is null ? SourceRandom : SourceHardware)
            .ConfigureAwait(false);
        return identity;
    }
}

/// <summary>Wire-format signature helpers for the FMPX session API.</summary>
public static class FmpxSignatures
{
    /// <summary>
    /// This fixed prefix sets refresh messages apart from anything else signed with the same key.
    /// </summary>
    private static readonly byte[] RefreshContext = Encoding.ASCII.GetBytes("fmpx-refresh-v1");

    /// <summary>
    /// Message signed for a refresh request:
    /// <c>"fmpx-refresh-v1" || SHA-256(refreshToken) || int64-be(unixSeconds)</c>.
    /// </summary>
    public static byte[] RefreshMessage(string refreshToken, long unixSeconds)
    {
        // Hashing gives the token a fixed 32-byte slot whatever its length, and keeps the raw
        // token out of the signed bytes.
        var tokenHash = SHA256.HashData(Encoding.UTF8.GetBytes(refreshToken));
        // The layout is 15 context bytes, then 32 hash bytes, then 8 timestamp bytes, for 55 bytes
        // in total.
        var message = new byte[RefreshContext.Length + tokenHash.Length + 8];
        RefreshContext.CopyTo(message, 0);
        tokenHash.CopyTo(message, RefreshContext.Length);
        // The timestamp starts at offset 47 and is written most significant byte first. A value of
        // 1 sets only the final byte.
        BinaryPrimitives.WriteInt64BigEndian(message.AsSpan(RefreshContext.Length + tokenHash.Length), unixSeconds);
        return message;
    }
}
