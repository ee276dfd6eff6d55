namespace Streaming.Host;

/// <summary>
/// Places encoded frames in the temporal-layer pattern that libvpx codes (ts_layer_id=0,1): with
/// one layer there is no tier to signal; with two, frames alternate between the base layer (0)
/// and the enhancement layer (1), starting again at the base layer on every keyframe. The frame
/// position carries over when a session is replaced for another layer count.
/// </summary>
internal sealed class EncoderSession
{
    private readonly int layerCount;
    private long position;

    public EncoderSession(int layerCount = 1, long position = 0)
    {
        this.layerCount = Math.Clamp(layerCount, 1, 2);
        this.position = position;
    }

    public int LayerCount() => layerCount;

    /// <summary>The frame position, handed to the session that replaces this one.</summary>
    public long Options() => position;

    /// <summary>
    /// The tier of the shared stream's next frame. A rebuild makes the next frame a keyframe, which
    /// restarts the pattern and keeps its own references (pinned). Without the two-layer pattern,
    /// or with a scaler override in force (frames are then re-scaled, not layered), every frame is
    /// on the base layer. Null with one layer.
    /// </summary>
    public QualityTier? NextTier(bool rebuilding, int? scalerOverride, bool twoLayerPattern)
    {
        if (layerCount <= 1)
            return null;
        if (rebuilding)
            position = 0;
        int layer = twoLayerPattern && !scalerOverride.HasValue ? (int)(position % layerCount) : 0;
        position++;
        return new QualityTier(layer, rebuilding);
    }

    /// <summary>
    /// The tier of a lane's next frame for <paramref name="temporalLayers"/> layers (a lane's
    /// session is made with one, and the layer count comes with each frame); a keyframe restarts
    /// the pattern. Null with one layer.
    /// </summary>
    public QualityTier? NextLayer(bool keyFrame, bool pinned, int temporalLayers)
    {
        int layers = Math.Clamp(temporalLayers, 1, 2);
        if (layers <= 1)
            return null;
        if (keyFrame)
            position = 0;
        int layer = (int)(position % layers);
        position++;
        return new QualityTier(layer, pinned || keyFrame);
    }
}
