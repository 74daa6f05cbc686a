/*
 * Carries two immutable counts together: spots and visits.
 */
namespace ZalraRia.Delve.Engine
{
    public readonly struct ImportCount
    {
        public ImportCount(int spots, int visits) { Spots = spots; Visits = visits; }
        public int Spots { get; }
        public int Visits { get; }
    }
}
