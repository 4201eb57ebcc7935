/*
 * Names three message kind numbers: 4, 5 and 7.
 */
namespace SelroBex
{
    public enum networkframe
    {
        entityInit = 4,
        entityDelta = 5,
        entityEffectInit = 7
    }
}
