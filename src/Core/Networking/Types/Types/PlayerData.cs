namespace Elbevo.Core.Networking.Types.Types
{
    /// <summary>
    /// A player of the match (lobby and game); Id is the 1-based player id, Team 0 = no team.
    /// </summary>
    public class PlayerData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsReady { get; set; }
        public byte Team { get; set; }
        public bool IsBot { get; set; }
        public string BodyName { get; set; }
        public string FaceName { get; set; }
        public string HelmetName { get; set; }
        public string LegsName { get; set; }
        public string PlatformName { get; set; }
    }
}
