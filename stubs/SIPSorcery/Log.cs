// Stand-in for the SIPSorcery WebRTC library: its internal logger, which the agent sets by
// reflection and the stand-in's peer connections log through.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery.Sys;

internal static class Log
{
    internal static ILogger Logger { get; set; } = NullLogger.Instance;
}
