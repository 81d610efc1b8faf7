// Stand-in for the ActiveDs COM interop types that ActiveDirectory.cs names (Windows Active DS type
// library). Only IADsLargeInteger and ADS_USER_FLAG.ADS_UF_PASSWORD_EXPIRED; there is no COM here.
namespace ActiveDs
{
    /// <summary>An AD 64-bit integer value split into its high and low 32-bit halves.</summary>
    public interface IADsLargeInteger
    {
        int HighPart { get; set; }
        int LowPart { get; set; }
    }

    public enum ADS_USER_FLAG
    {
        ADS_UF_PASSWORD_EXPIRED = 0x800000
    }
}
