namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Стабільний ідентифікатор апаратури.
/// </summary>
public interface IHardwareId
{
    /// <summary>
    /// Must return the same value on every call on one machine.
    /// </summary>
    string GetDeviceUuid();
}
