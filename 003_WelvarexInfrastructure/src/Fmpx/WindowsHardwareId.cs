/*
 * Reads the raw SMBIOS firmware table through a Windows call and hands it to SmbiosDeviceId for
 * the UUID, returning null when the table can't be read.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Reads the device's System UUID from the firmware's raw SMBIOS table.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareId : IHardwareId
{
    private const uint RawSmbiosProvider = 0x52534D42; // 'RSMB'

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint signature, uint tableId, byte[]? buffer, uint size);

    /// <inheritdoc />
    public string? GetDeviceUuid()
    {
        try
        {
            // A first call without a buffer returns the size needed; zero means there is no table
            // to read.
            var length = GetSystemFirmwareTable(RawSmbiosProvider, 0, null, 0);
            if (length == 0)
            {
                return null;
            }
            var buffer = new byte[length];
            // The second call must fill exactly that many bytes, or null is returned.
            return GetSystemFirmwareTable(RawSmbiosProvider, 0, buffer, length) == length
                ? SmbiosDeviceId.FromRawTable(buffer)
                : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        {
            // The native call could not be made, so there is no UUID.
            return null;
        }
    }
}
