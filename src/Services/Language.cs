/*
 * Identifies a language; the members take integer values from zero in declared order.
 */
namespace Elbevo.Services
{
    public enum Language
    {
        German,
        English,
        Swedish
    }
}
