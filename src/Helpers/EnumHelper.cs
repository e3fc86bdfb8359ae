using System;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers
{
    public static class EnumHelper
    {
        /// <summary>
        /// True when every bit of flag is set in value; a None flag of 0 is always set.
        /// </summary>
        public static bool EnumHasFlag<T>(this T value, T flag) where T : struct, Enum
        {
            return value.HasFlag(flag);
        }
    }
}
