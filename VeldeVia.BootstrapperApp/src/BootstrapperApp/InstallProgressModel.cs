using System;
using System.Linq;

namespace VeldeVia.BootstrapperApp;

/// <summary>
/// Maps bundle events to a 0-100 percentage that never decreases. Phases either creep exponentially
/// toward a ceiling or hold a fixed value; the main MSI spans from its start value to 88.
/// </summary>
internal sealed class InstallProgressModel
{
    internal const string MainPackageId = "VeldeViaMsi";
    internal const double CacheCeiling = 5;
    internal const double BeforeMainCeiling = 20;
    internal const double MainPackageEnd = 88;
    internal const double AfterMainCeiling = 95;
    internal const double FinishingCeiling = 99;
    internal static readonly TimeSpan CreepTimeConstant = TimeSpan.FromSeconds(6);

    private double _floor;
    private double _ceiling;
    private TimeSpan _phaseStart;
    private bool _creeping;
    private double _fixedValue;
    private double _shown;
    private bool _mainStarted;
    private bool _mainDone;

    public bool HasStarted { get; private set; }

    public void CacheStarted(TimeSpan now) => CreepTowards(now, CacheCeiling);

    public void PackageStarted(string packageId, TimeSpan now)
    {
        if (IsMain(packageId))
        {
            _mainStarted = true;
            HasStarted = true;
            // The main package starts from wherever progress already reached, so its range is
            // floor..88.
            _floor = Exact(now);
            _fixedValue = _floor;
            _creeping = false;
            return;
        }

        CreepTowards(now, _mainStarted ? AfterMainCeiling : BeforeMainCeiling);
    }

    public void PackageProgress(string packageId, int packagePercentage, TimeSpan now)
    {
        if (!IsMain(packageId) || !_mainStarted || _mainDone)
        {
            // The bundle installs exactly one distributed PackageGroup. An unexpected MSI that
            // begins before it, or spontaneously reports 100% after it, must not move or rewind
            // the monotonic install segment. Its own lifecycle may creep, but its pulses and
            // completion are deliberately ignored after the main MSI has entered or left.
            return;
        }

        var packageFraction = Math.Clamp(packagePercentage, 0, 100) / 100.0;
        _creeping = false;
        // Linear within floor..88, e.g. floor 20 at 50% gives 20 + 68 * 0.5 = 54.
        _fixedValue = _floor + ((MainPackageEnd - _floor) * packageFraction);
    }

    public void PackageCompleted(string packageId, TimeSpan now)
    {
        if (!IsMain(packageId))
        {
            return;
        }

        _mainDone = true;
        _creeping = false;
        // If creep or shown value already passed 88, completion keeps the higher value.
        _fixedValue = Math.Max(Exact(now), MainPackageEnd);
    }

    public void Finishing(TimeSpan now) => CreepTowards(now, FinishingCeiling);

    public void Completed()
    {
        HasStarted = true;
        _creeping = false;
        _fixedValue = 100;
        // The caller sets the visible value directly. Preserving the creep peak prevents the
        // model from writing a regressed promise if it is queried again in the same turn.
        _shown = 100;
    }

    public int Current(TimeSpan now)
    {
        // _shown is the high-water mark; the displayed integer is floored, so 99 appears only once
        // the value reaches 99.0.
        _shown = Math.Max(_shown, Exact(now));
        return (int)Math.Floor(_shown);
    }

    private double Exact(TimeSpan now)
    {
        // Creep covers about 63% of the remaining gap after 6 s and 95% after 18 s, never reaching
        // the ceiling.
        var value = _creeping
            ? _floor + ((_ceiling - _floor) * (1 - Math.Exp(-(now - _phaseStart).TotalSeconds
                / CreepTimeConstant.TotalSeconds)))
            : _fixedValue;
        // Clamping to _shown keeps every phase change from lowering the displayed value.
        return Math.Max(_shown, value);
    }

    private void CreepTowards(TimeSpan now, double ceiling)
    {
        var current = Exact(now);
        HasStarted = true;
        _floor = current;
        // A ceiling below the current value is raised to it, so creeping never moves backwards.
        _ceiling = Math.Max(ceiling, current);
        _phaseStart = now;
        _creeping = true;
    }

    private static bool IsMain(string packageId) =>
        string.Equals(packageId, MainPackageId, StringComparison.Ordinal);
}
