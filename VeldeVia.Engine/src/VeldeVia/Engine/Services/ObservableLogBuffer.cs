namespace VeldeVia.Engine.Services;

/// <summary>
/// A bounded, thread-safe log buffer: keeps the newest entries up to its cap and tells
/// subscribers about each one added.
/// </summary>
public class ObservableLogBuffer<T>
{
    private readonly object gate = new();
    private readonly Queue<T> entries = new();
    private readonly int maxEntries;

    public ObservableLogBuffer(int maxEntries)
    {
        this.maxEntries = Math.Max(1, maxEntries);
    }

    /// <summary>Raised after an entry is added, on the adding thread.</summary>
    public event Action<T>? OnEntryAdded;

    /// <summary>A copy of the entries, oldest first.</summary>
    public IReadOnlyList<T> Entries
    {
        get { lock (gate) return entries.ToList(); }
    }

    public void Add(T entry)
    {
        lock (gate)
        {
            entries.Enqueue(entry);
            // The oldest entries go once the cap is passed.
            while (entries.Count > maxEntries)
                entries.Dequeue();
        }
        OnEntryAdded?.Invoke(entry);
    }

    public void Clear()
    {
        lock (gate) entries.Clear();
    }
}
