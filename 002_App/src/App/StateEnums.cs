/*
 * An off/on pair valued 0 and 1, and three modes valued 0 to 2.
 */
namespace App
{
    enum OnOffState
    {
        Off = 0,
        On = 1,
    }

    enum PhaseKind
    {
        Mode0 = 0,
        Mode1 = 1,
        Mode2 = 2,
    }
}
