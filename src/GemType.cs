/*
 * Lists gem kinds with fixed integer values, from -1 for None to 8 for End.
 */
namespace ZALVETIA.Rescue.Lib
{
    public enum GemType
    {
        None        = -1,
        Black       = 0,
        Cyan        = 1,
        Red         = 2,
        SuperBlue   = 3,
        SuperRed    = 4,
        SuperPlusBlue = 5,
        SuperPlusRed = 6,
        End       = 8
    }
}
