// The start: does the Unity host's part for the client (see README).
namespace Elbevo.Example
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
