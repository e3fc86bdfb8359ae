using System.Runtime.CompilerServices;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers
{
    public static class Utils
    {
        /// <summary>
        /// A short id that tells instances apart in the trace; it is the identity hash, so an
        /// overridden GetHashCode does not change it.
        /// </summary>
        public static string HashObject(object value)
        {
            return value == null ? "null" : RuntimeHelpers.GetHashCode(value).ToString("X8");
        }
    }
}
