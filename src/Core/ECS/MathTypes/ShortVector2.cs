namespace Elbevo.Core.ECS.MathTypes
{
    /// <summary>
    /// A grid position (one cell = one world unit), x and z.
    /// </summary>
    public struct ShortVector2
    {
        public short _x;
        public short _y;

        public ShortVector2(short x, short y)
        {
            _x = x;
            _y = y;
        }
    }
}
