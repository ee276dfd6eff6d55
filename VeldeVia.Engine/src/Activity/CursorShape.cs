/*
 * Carries one cursor image with its identifier, pixel size and hotspot.
 */
namespace Activity
{
    /// <summary>
    /// Record equality compares Bgra by array reference, not by pixel contents.
    /// </summary>
    internal readonly record struct CursorShape(int ShapeId, byte[] Bgra, int Width, int Height, int HotspotX, int HotspotY);
}
