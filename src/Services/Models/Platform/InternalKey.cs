/*
 * Carries a single session key string, null until set.
 */
namespace Elbevo.Services.Models.Platform
{
    public class InternalKey
    {
        public string SessionKey { get; set; }
    }
}
