namespace OBMENIA.Licensing.Services;

/// <summary>
/// Outcome of a signature check: verified, produced by an older server (legacy),
/// or failing every known key.
/// </summary>
public enum SignatureVerdict { Verified, Legacy, Invalid }
