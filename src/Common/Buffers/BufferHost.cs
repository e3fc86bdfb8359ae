using System.Buffers;
using System.Diagnostics;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Buffers
{
    /// <summary>
    /// The buffers that filters and sessions share. A filter takes one for each packet and a
    /// session one for each socket read, so they come from a pool instead of the heap and go back
    /// to it when done.
    /// </summary>
    public static class BufferHost
    {
        /// <summary>
        /// Large enough for any IP packet and any socket read.
        /// </summary>
        public const int BufferSize = 65536;

        private static readonly ArrayPool<byte> Pool = ArrayPool<byte>.Create(BufferSize, 256);

        public static void Initialize(ITraceHelper traceHelper)
        {
            if (traceHelper.IsVerbose)
                traceHelper.WriteLine("BufferHost.Initialize(). Buffer size: " + BufferSize + ".", TraceLevel.Verbose);
        }

        internal static byte[] TakeBuffer()
        {
            return Pool.Rent(BufferSize);
        }

        internal static void ReturnBuffer(byte[] buffer)
        {
            if (buffer != null)
                Pool.Return(buffer);
        }
    }
}
