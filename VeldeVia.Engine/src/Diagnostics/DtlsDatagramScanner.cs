namespace Diagnostics;

/// <summary>
/// Reads the records of one DTLS datagram (13-byte record headers: type, version, epoch,
/// sequence, length). Each record is described by ChannelFlags: Value1 ChangeCipherSpec,
/// Value2 handshake, Value3 CertificateVerify, Value4 ClientKeyExchange, Value5 encrypted
/// (epoch above 0, so its handshake type can't be read).
/// </summary>
internal static class DtlsDatagramScanner
{
    private const int HeaderLength = 13;

    public static List<ChannelFlags> Scan(byte[] datagram)
    {
        var records = new List<ChannelFlags>();
        foreach (var (type, epoch, offset, _) in Records(datagram))
        {
            var flags = ChannelFlags.Value0;
            if (type == 20) flags |= ChannelFlags.Value1;
            if (type == 22) flags |= ChannelFlags.Value2;
            if (epoch > 0) flags |= ChannelFlags.Value5;
            else if (type == 22 && offset < datagram.Length)
            {
                if (datagram[offset] == 15) flags |= ChannelFlags.Value3;
                if (datagram[offset] == 16) flags |= ChannelFlags.Value4;
            }
            records.Add(flags);
        }
        return records;
    }

    /// <summary>The epoch of each record in the datagram.</summary>
    public static List<long> OutboundEpochs(byte[] datagram) =>
        Records(datagram).Select(r => (long)r.Epoch).ToList();

    /// <summary>One word per record, e.g. "hs:1 ccs enc".</summary>
    public static string Describe(byte[] datagram)
    {
        var words = Records(datagram).Select(r => r.Type switch
        {
            20 => "ccs",
            21 => r.Epoch > 0 ? "alert(enc)" : "alert",
            22 => r.Epoch > 0 || r.Offset >= datagram.Length ? "hs(enc)" : "hs:" + datagram[r.Offset],
            23 => "app",
            _ => "type" + r.Type,
        }).ToList();
        return words.Count == 0 ? "not dtls" : string.Join(' ', words);
    }

    private static IEnumerable<(int Type, int Epoch, int Offset, int Length)> Records(byte[] datagram)
    {
        int at = 0;
        while (datagram != null && at + HeaderLength <= datagram.Length)
        {
            int type = datagram[at];
            if (type < 20 || type > 63)
                yield break;
            int epoch = (datagram[at + 3] << 8) | datagram[at + 4];
            int length = (datagram[at + 11] << 8) | datagram[at + 12];
            yield return (type, epoch, at + HeaderLength, length);
            at += HeaderLength + length;
        }
    }
}

/// <summary>
/// Follows one direction's records to spot the handshake deadlock in which a peer sends its
/// ChangeCipherSpec after its ClientKeyExchange but without the CertificateVerify in between.
/// </summary>
internal sealed class DtlsRecordScanner
{
    private bool sawKeyExchange;
    private bool sawCertificateVerify;

    public bool IsCcsBeforeCertVerify(ChannelFlags record)
    {
        if ((record & ChannelFlags.Value4) != 0) sawKeyExchange = true;
        if ((record & ChannelFlags.Value3) != 0) sawCertificateVerify = true;
        return (record & ChannelFlags.Value1) != 0 && sawKeyExchange && !sawCertificateVerify;
    }
}
