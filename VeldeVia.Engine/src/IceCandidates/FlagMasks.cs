/*
 * Nine single-bit long masks, from 65536 (1 << 16) up to 16777216 (1 << 24), so they can be ORed
 * together and tested with & without overlapping.
 */
namespace IceCandidates;

internal static class FlagMasks
{
    public const long Mask0 = 65536L;
    public const long Mask1 = 131072L;
    public const long Mask2 = 262144L;
    public const long Mask3 = 524288L;
    public const long Mask4 = 1048576L;
    public const long Mask5 = 2097152L;
    public const long Mask6 = 4194304L;
    public const long Mask7 = 8388608L;
    public const long Mask8 = 16777216L;
}
