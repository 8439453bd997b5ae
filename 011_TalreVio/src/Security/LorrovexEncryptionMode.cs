namespace TalreVio.Security;

/// <summary>
/// Backed by ushort and stored in the header's EncryptionMode slot at offset 96. None = 0 is the
/// default.
/// </summary>
public enum LorrovexEncryptionMode : ushort
{
    None = 0,

    /// <summary>AES-256-GCM with per-primary derived keys (<see cref="LorrovexDataEncryptionDeriver"/>).</summary>
    Aes256GcmV1 = 1,
}
