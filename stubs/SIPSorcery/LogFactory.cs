// Stand-in for SIPSorcery's LogFactory: keeps the logger factory it is given.
using Microsoft.Extensions.Logging;

namespace SIPSorcery;

public static class LogFactory
{
    public static ILoggerFactory? Factory { get; private set; }

    public static void Set(ILoggerFactory factory) => Factory = factory;
}
