using OBMENIA.SoundMachine.Accounts;

namespace OBMENIA.SoundMachine.Serialization;

/// <summary>Persistence shape for the account grant file.</summary>
public sealed class SmAccountFile
{
    /// <summary>Account rows in insertion order.</summary>
    public List<SmAccount> Accounts { get; set; } = [];
}
