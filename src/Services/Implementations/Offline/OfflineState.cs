namespace Elbevo.Services.Implementations.Offline
{
    /// <summary>
    /// Der Spielstand ohne Backend: nur das Guthaben.
    /// </summary>
    public class OfflineState
    {
        public int Balance { get; set; }
    }
}
