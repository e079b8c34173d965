/*
 * Windows version categories numbered upward from 0, with undefined and unsupported placed before
 * the named releases.
 */
namespace WinApiNet
{
    public enum WindowsVersionType
    {
        WINDOWS_UNDEFINED = 0,
        WINDOWS_UNSUPPORTED,
        WINDOWS_2K,
        WINDOWS_XP,
        WINDOWS_VISTA,
        WINDOWS_7
    }
}
