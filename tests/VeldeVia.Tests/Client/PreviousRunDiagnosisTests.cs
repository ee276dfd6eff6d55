using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class PreviousRunDiagnosisTests
{
    private const string Marker = "pid 4242 started 2026-03-01T10:00:00.0000000Z on DESK, VeldeVia 3.9.13";

    [Fact]
    public void AMarkerFromAnotherVersionIsAnUpgradeAndFromThisVersionACrash()
    {
        var upgraded = PreviousRunDiagnosis.Diagnose(true, Marker, null, "3.9.14");
        Assert.Equal(PreviousRunOutcome.Upgraded, upgraded.Outcome);
        Assert.Equal("3.9.13", upgraded.PreviousVersion);

        Assert.Equal(PreviousRunOutcome.Crashed, PreviousRunDiagnosis.Diagnose(true, Marker, null, "3.9.13").Outcome);
        Assert.Equal(PreviousRunOutcome.Crashed, PreviousRunDiagnosis.Diagnose(true, null, null, "3.9.13").Outcome);
        Assert.Equal(PreviousRunOutcome.Clean, PreviousRunDiagnosis.Diagnose(false, null, null, "3.9.13").Outcome);
    }

    [Fact]
    public void ABreadcrumbWrittenBeforeTheRunStartedIsFlagged()
    {
        var stale = PreviousRunDiagnosis.Diagnose(true, Marker, "2026-03-01T09:59:00.0000000Z decoding 1920x1080", "3.9.13");
        var fresh = PreviousRunDiagnosis.Diagnose(true, Marker, "2026-03-01T10:05:00.0000000Z decoding 1920x1080", "3.9.13");
        var untimed = PreviousRunDiagnosis.Diagnose(true, Marker, "decoding 1920x1080", "3.9.13");

        Assert.True(stale.BreadcrumbPredatesRun);
        Assert.False(fresh.BreadcrumbPredatesRun);
        Assert.False(untimed.BreadcrumbPredatesRun);
    }
}
