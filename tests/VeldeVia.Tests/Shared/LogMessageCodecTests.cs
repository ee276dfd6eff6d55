using VeldeVia.Shared.Helpers;

namespace VeldeVia.Tests.Shared;

public class LogMessageCodecTests
{
    private const string Template = "Sent keyframe seq {Seq} bytes={Bytes}";

    [Fact]
    public void CodedStreamReadsBackAsTheSameLines()
    {
        var codec = new LogMessageCodec();
        var legends = new Dictionary<string, string>();
        var lines = Enumerable.Range(1, 10).Select(i => $"Sent keyframe seq {i} bytes={i * 100}").ToList();

        var read = new List<string>();
        var codedCount = 0;
        foreach (var line in lines)
        {
            if (codec.TryEncode(Template, line, out var coded, out var legend))
            {
                codedCount++;
                if (legend != null)
                {
                    var code = legend.Split(' ')[1];
                    legends[code] = legend[(legend.IndexOf(" = ", StringComparison.Ordinal) + 3)..];
                }

                read.Add(LogMessageCodec.Decode(coded, legends[coded.Split(LogMessageCodec.ValueSeparator)[0]]));
            }
            else
            {
                read.Add(line);
            }
        }

        Assert.Equal(lines, read);
        Assert.Equal(lines.Count - (LogMessageCodec.CodeAfter - 1), codedCount);
    }

    [Fact]
    public void TemplateSeenFewerThanCodeAfterTimesStaysLiteral()
    {
        var codec = new LogMessageCodec();

        for (var i = 1; i < LogMessageCodec.CodeAfter; i++)
        {
            Assert.False(codec.TryEncode(Template, $"Sent keyframe seq {i} bytes=1", out _, out var legend));
            Assert.Null(legend);
        }
    }
}
