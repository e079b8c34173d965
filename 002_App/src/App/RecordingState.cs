/*
 * Three recording states with explicit, non-contiguous values of 0, 5 and 6.
 */
namespace App
{
    enum RecordingState
    {
        Option0 = 0,
        Option5 = 5,
        Option6 = 6,
    }
}
