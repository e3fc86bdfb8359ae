namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// The WinDivert calls for a 32-bit process: the same imports as WinDivertWrapper64, answered
    /// by the 32-bit WinDivert.dll beside the program.
    /// </summary>
    internal abstract class WinDivertWrapper32 : WinDivertWrapper64
    {
    }
}
