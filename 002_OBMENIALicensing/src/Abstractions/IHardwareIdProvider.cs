namespace OBMENIA.Licensing.Abstractions;

/// <summary>
/// Generates a stable, unique identifier for this machine.
/// The 15-digit computer ID is deterministically hashed from hardware data
/// and never stored — it is always recalculated from stable machine properties.
/// </summary>
public interface IHardwareIdProvider
{
    /// <summary>Returns the 15-digit computer identifier.</summary>
    string GetComputerId();

    /// <summary>Returns a friendly display name for this computer (hostname + OS).</summary>
    string GetComputerName();
}
