using Diagnostics;

namespace VeldeVia.Tests.Engine;

public class DtlsRecordScannerTests
{
    private static byte[] Record(byte type, int epoch, params byte[] body) =>
        [type, 0xFE, 0xFD, 0, (byte)epoch, 0, 0, 0, 0, 0, 1, 0, (byte)body.Length, .. body];

    [Fact]
    public void FlagsAChangeCipherSpecThatSkipsTheCertificateVerify()
    {
        byte[] keyExchange = Record(22, 0, 16, 0, 0, 1);
        byte[] certificateVerify = Record(22, 0, 15, 0, 0, 1);
        byte[] changeCipherSpec = Record(20, 0, 1);

        var healthy = new DtlsRecordScanner();
        var flagged = false;
        foreach (var record in DtlsDatagramScanner.Scan([.. keyExchange, .. certificateVerify, .. changeCipherSpec]))
            flagged |= healthy.IsCcsBeforeCertVerify(record);
        Assert.False(flagged);

        var deadlocked = new DtlsRecordScanner();
        flagged = false;
        foreach (var record in DtlsDatagramScanner.Scan([.. keyExchange, .. changeCipherSpec]))
            flagged |= deadlocked.IsCcsBeforeCertVerify(record);
        Assert.True(flagged);

        Assert.Equal("hs:16 ccs hs(enc)", DtlsDatagramScanner.Describe([.. keyExchange, .. changeCipherSpec, .. Record(22, 1, 9, 9)]));
    }
}
