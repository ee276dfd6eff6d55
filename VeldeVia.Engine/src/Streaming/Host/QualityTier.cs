namespace Streaming.Host;

/// <summary>
/// How one encoded frame sits in the temporal layers: its layer, which reference slot it updates
/// and whether it refreshes or only uses the golden frame. A pinned tier keeps its own references.
/// </summary>
internal struct QualityTier
{
    private readonly bool pinned;

    public QualityTier(int layer, bool pinned)
    {
        Layer = layer;
        this.pinned = pinned;
        KeyIndex = -1;
        GoldenOnly = false;
        GoldenRefresh = false;
    }

    public int Layer { get; }
    public int KeyIndex { get; private set; }
    public bool GoldenOnly { get; private set; }
    public bool GoldenRefresh { get; private set; }

    public bool IsPinned() => pinned;

    public void SetKeyIndex(int index) => KeyIndex = index;

    public void SetGoldenOnly(bool value) => GoldenOnly = value;

    public void SetGoldenRefresh(bool value) => GoldenRefresh = value;
}
