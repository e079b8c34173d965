/*
 * Flags enum whose members are separate bits, so they can be combined with bitwise OR.
 */
using System;

namespace WinApiNet
{
    #region DefinesIdBelongings
    [Flags]
    public enum DevKeyType
    {
        DEV = 0x01,
        DRV = 0x02,
        BOTH = 0x04,
    }
    #endregion
}
