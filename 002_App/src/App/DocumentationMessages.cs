/*
 * Two enums share the values 12 to 14, and SeverityLevel adds 15 and lists them in descending
 * order.
 */
namespace App
{
    enum ResultCode
    {
        Unknown = 0,
        Slot12 = 12,
        Slot13 = 13,
        Slot14 = 14,
    }

    enum SeverityLevel
    {
        Slot15 = 15,
        Slot14 = 14,
        Slot13 = 13,
        Slot12 = 12,
    }
}
