/*
 * Tracks how many zero and one bits have been seen.
 */
namespace BVHCompress
{
    interface IBinaryStats
    {
        uint ZeroCount { get; }
        uint OneCount { get; }
        void UpdateBit(bool val);
        void UpdateValue(int val);
    }
}
