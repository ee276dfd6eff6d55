namespace VeldeVia.Engine.Services;

/// <summary>
///     Runtime-side diagnosis of a missing or mismatched Microsoft / System assembly.
///     A stale or missing Microsoft / System DLL surfaces as a bind exception; it is caught where the app hands the
///     exception over and surfaced as one coherent status.
/// </summary>
public static class RuntimeAssemblyFault {
    /// <summary>
    /// Set to 1 once and only reset by ClearOccurred; Interlocked is used so that concurrent
    /// reports raise Detected only once.
    /// </summary>
    private static int occurred;

    /// <summary>
    ///     Fired once with the name of the assembly that failed to load. Dispatched on the thread that observed the
    ///     failure.
    /// </summary>
    public static event Action<string>? Detected;

    /// <summary>True once a framework assembly bind failure has been observed this session - sticky, so the status persists.</summary>
    public static bool HasOccurred => Volatile.Read(ref occurred) != 0;

    /// <summary>
    ///     Name of the System. / Microsoft. assembly a walk of the exception's inner chain could not load, or null when
    ///     none can be identified.
    /// </summary>
    public static string? MissingFrameworkAssembly(Exception? ex) {
        // The inner chain is walked to at most 8 levels, which also stops any cycle from running
        // forever.
        for (var depth = 0; ex != null && depth < 8; depth++, ex = ex.InnerException) {
            string? fileName = ex is FileNotFoundException notFound ? notFound.FileName :
                               ex is FileLoadException loadFailed ? loadFailed.FileName : null;

            // The match is ordinal and case-sensitive, and is made on the file name the exception
            // reports.
            if (!string.IsNullOrEmpty(fileName) && (fileName.StartsWith("System.", StringComparison.Ordinal) || fileName.StartsWith("Microsoft.", StringComparison.Ordinal))) return fileName;
        }

        return null;
    }

    /// <summary>
    ///     Record a framework assembly bind failure; returns true when <paramref name="ex" /> is one (event raised once).
    /// </summary>
    public static bool Report(Exception? ex) {
        string? assemblyName = MissingFrameworkAssembly(ex);
        if (assemblyName == null)
            return false;

        // Only the first caller to set the flag raises the event; later failures still return true
        // but stay silent.
        if (Interlocked.Exchange(ref occurred, 1) == 0)
            try {
                Detected?.Invoke(assemblyName);
            }
            catch {
            }

        return true;
    }

    /// <summary>Clear the state.</summary>
    internal static void ClearOccurred() {
        // Detected can fire again after this.
        Interlocked.Exchange(ref occurred, 0);
    }
}
