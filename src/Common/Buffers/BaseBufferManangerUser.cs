using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Buffers
{
    /// <summary>
    /// Base of the servers, filters and sessions: the trace helper, and the shared buffers of
    /// BufferHost.
    /// </summary>
    public abstract class BaseBufferManangerUser
    {
        protected BaseBufferManangerUser(ITraceHelper traceHelper)
        {
            TraceHelper = traceHelper;
        }

        protected ITraceHelper TraceHelper { get; private set; }

        /// <summary>
        /// Every buffer taken goes back through ReturnBuffer, or the pool allocates anew.
        /// </summary>
        protected byte[] TakeBuffer()
        {
            return BufferHost.TakeBuffer();
        }

        protected void ReturnBuffer(byte[] buffer)
        {
            BufferHost.ReturnBuffer(buffer);
        }
    }
}
