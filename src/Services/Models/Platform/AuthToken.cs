namespace Elbevo.Services.Models.Platform
{
    /// <summary>
    /// Zugriffstoken mit seiner Gueltigkeitsdauer.
    /// </summary>
    public class AuthToken
    {
        public string AccessToken { get; set; }
        /// <summary>
        /// A duration, not a point in time: the moment of receipt is needed to know when the token
        /// runs out.
        /// </summary>
        public uint ExpiresIn { get; set; }
    }
}
