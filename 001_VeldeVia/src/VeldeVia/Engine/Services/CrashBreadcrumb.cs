namespace VeldeVia.Engine.Services;

/// <summary>
/// The last thing the engine said it was doing, kept so that a crash report can name it.
/// </summary>
internal static class CrashBreadcrumb
{
    private static string? current;

    public static string? Current => Volatile.Read(ref current);

    public static void Set(string breadcrumb) => Volatile.Write(ref current, breadcrumb);
}
