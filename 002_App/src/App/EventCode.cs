/*
 * Eleven event codes, numbered 0 to 10 by implicit enum assignment.
 */
namespace App
{
    enum EventCode
    {
        Code0,
        Code1,
        Code2,
        Code3,
        Code4,
        Code5,
        Code6,
        Code7,
        Code8,
        Code9,
        Code10,
    }
}
