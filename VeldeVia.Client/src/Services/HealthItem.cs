namespace VeldeVia.Client.Services;

/// <summary>
/// One check's result.
/// </summary>
/// <param name="Name">What was checked.</param>
/// <param name="State">The result.</param>
/// <param name="Detail">What was found, on one line.</param>
public sealed record HealthItem(string Name, HealthState State, string Detail)
{
    /// <inheritdoc />
    public override string ToString()
    {
        // Every state other than Ok and Warning, including unnamed values, prints as FAIL.
        var tag = State switch
        {
            HealthState.Ok => "OK",
            HealthState.Warning => "WARN",
            _ => "FAIL"
        };

        // Two spaces after the tag, e.g. "WARN  Name: detail".
        return $"{tag}  {Name}: {Detail}";
    }
}
