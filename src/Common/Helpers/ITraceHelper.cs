using System;
using System.Diagnostics;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers
{
    /// <summary>
    /// The host program's trace sink. The flags are read before each trace line is built, so a
    /// host with tracing off pays nothing for the messages.
    /// </summary>
    public interface ITraceHelper
    {
        bool IsVerbose { get; }

        /// <summary>
        /// Per-packet tracing of the filters, kept apart from IsVerbose because it is far louder.
        /// </summary>
        bool IsWinDivertVerbose { get; }

        /// <summary>
        /// Per-packet tracing of LocalServer's source filter lookups.
        /// </summary>
        bool DeepDebug { get; }

        void WriteLine(string message, TraceLevel traceLevel);

        void DumpException(string message, Exception exception);
    }
}
