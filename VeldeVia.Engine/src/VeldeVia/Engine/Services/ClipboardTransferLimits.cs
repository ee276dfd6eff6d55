namespace VeldeVia.Engine.Services;

using System.Collections.Generic;
using System.Text;
using VeldeVia.Shared.Models;

/// <summary>
/// Size caps for the shared clipboard. An offer from a peer is checked against
/// them before it is accepted, so a declared length that is negative or far
/// too large is refused instead of trusted.
/// </summary>
public static class ClipboardTransferLimits
{
    /// <summary>A clipboard's worth of text, not a file.</summary>
    public const long MaxTextBytes = 5L * 1024 * 1024;

    /// <summary>The largest image payload an offer may declare.</summary>
    public const long MaxImageBytes = 64L * 1024 * 1024;

    /// <summary>The largest width or height an image offer may declare.</summary>
    public const int MaxImageEdge = 32 * 1024;

    /// <summary>The most files one offer may list.</summary>
    public const int MaxFileCount = 1024;

    /// <summary>The largest single file an offer may declare.</summary>
    public const long MaxFileBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>The largest total an offer may declare over all its files.</summary>
    public const long MaxTotalFileBytes = 32L * 1024 * 1024 * 1024;

    /// <summary>
    /// Whether an offer's text is safe to accept, with the reason when it is not
    /// so the log can say WHY a paste never arrived.
    /// </summary>
    public static bool IsAcceptableText(string text, out string reason)
    {
        if (text is null)
        {
            reason = "the offer carried no text";
            return false;
        }

        // Counts UTF-8 bytes rather than characters, since bytes are what travel. Two million
        // three-byte characters come to about 6 MB and are refused, though the string is shorter
        // than the limit. An empty string is 0 bytes and passes.
        long bytes = Encoding.UTF8.GetByteCount(text);
        if (bytes > MaxTextBytes)
        {
            reason = $"the text is {Describe(bytes)}, over the {Describe(MaxTextBytes)} limit";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Whether an image offer's declared size and dimensions are sane, so a peer
    /// cannot make the receiver size something on its own say-so.
    /// </summary>
    public static bool IsAcceptableImage(long declaredBytes, int width, int height, out string reason)
    {
        // Zero is refused too, so an accepted image offer always declares some payload.
        if (declaredBytes <= 0)
        {
            reason = $"the declared length is {declaredBytes}";
            return false;
        }

        if (declaredBytes > MaxImageBytes)
        {
            reason = $"the declared length is {Describe(declaredBytes)}, over the {Describe(MaxImageBytes)} limit";
            return false;
        }

        // Each edge must be from 1 to 32768 inclusive. A 32768x32768 offer passes here and is then
        // bounded only by the byte limit.
        if (width <= 0 || height <= 0 || width > MaxImageEdge || height > MaxImageEdge)
        {
            reason = $"the declared dimensions are {width}x{height}";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Whether a file offer is safe to accept as a whole: a bounded count and
    /// bounded per-file and total sizes. Directories carry no size and are skipped.
    /// </summary>
    public static bool IsAcceptableFileSet(IReadOnlyList<RemoteFileDescriptor> files, out string reason)
    {
        if (files is null || files.Count == 0)
        {
            reason = "the offer listed no files";
            return false;
        }

        if (files.Count > MaxFileCount)
        {
            reason = $"the offer lists {files.Count} files, over the {MaxFileCount} limit";
            return false;
        }

        long total = 0;
        foreach (var file in files)
        {
            // A directory is skipped before the size checks, so its declared size is never looked
            // at, even a negative one.
            if (file.IsDirectory)
            {
                continue;
            }

            if (file.Size < 0)
            {
                reason = $"'{file.Name}' declares a size of {file.Size}";
                return false;
            }

            if (file.Size > MaxFileBytes)
            {
                reason = $"'{file.Name}' declares {Describe(file.Size)}, over the {Describe(MaxFileBytes)} limit";
                return false;
            }

            // Saturate instead of adding once the total is past the limit.
            total = file.Size > MaxTotalFileBytes - total ? long.MaxValue : total + file.Size;
        }

        // Once saturated, the total stays at long.MaxValue: MaxTotalFileBytes minus it is
        // negative, so every later size exceeds it. With 30 GB counted and a 4 GB file next, the
        // headroom is 2 GB, so the total saturates and the offer is refused here.
        if (total > MaxTotalFileBytes)
        {
            reason = $"the offer totals {Describe(total)}, over the {Describe(MaxTotalFileBytes)} limit";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Whether one assembly chunk stays within what the offer declared. An empty
    /// chunk is always accepted.
    /// </summary>
    public static bool IsWithinDeclaredLength(long declaredLength, long offset, int chunkLength, out string reason)
    {
        // This runs before the offset check, so an empty chunk passes even with a negative offset.
        if (chunkLength <= 0)
        {
            reason = string.Empty;
            return true;
        }

        if (offset < 0)
        {
            reason = $"a chunk claims offset {offset}";
            return false;
        }

        // Phrased so the overflow cannot happen: offset + chunkLength can wrap
        // negative and slip under the limit.
        if (offset > declaredLength - chunkLength)
        {
            // With 100 declared, a chunk of 20 at offset 90 fails (90 > 80), while one at offset
            // 80 passes and ends exactly at the limit. A negative declared length refuses every
            // non-empty chunk.
            reason = $"a chunk of {Describe(chunkLength)} at offset {offset} runs past the {Describe(declaredLength)} the origin declared";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>Binary units for the reasons above.</summary>
    private static string Describe(long bytes)
    {
        const long kb = 1024;
        const long mb = 1024 * kb;
        const long gb = 1024 * mb;
        // Each unit starts at its full size, so 1023 prints as "1023 bytes" and 1536 as "1.5 KB".
        if (bytes >= gb) return $"{bytes / (double)gb:F1} GB";
        if (bytes >= mb) return $"{bytes / (double)mb:F1} MB";
        if (bytes >= kb) return $"{bytes / (double)kb:F1} KB";
        return $"{bytes} bytes";
    }
}
