/*
 * Holds two unsigned 64-bit words making up a random generator state.
 */
namespace Client.Game
{
    public struct RNGState
    {
        public ulong s0;
        public ulong s1;
    }
}
