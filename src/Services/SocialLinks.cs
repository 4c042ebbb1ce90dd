/*
 * Constant links to the game's community and social media pages.
 */
namespace Elbevo.Services
{
    public static class SocialLinks
    {
        public const string Discord = "https://discord.gg/exampleinvite";
        public const string Instagram = "https://www.instagram.com/examplestudio";
    }
}
