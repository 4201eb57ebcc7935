/*
 * Nests weapon kinds numbered 1 to 5 inside an otherwise empty class.
 */
namespace SelroBex
{
    public class WeaponData
    {
        public enum WeaponTypes
        {
            GUN = 1,
            RAPID = 2,
            SCATTER = 3,
            BAZOOKA = 4,
            PLASMA_CANON = 5
        }
    }
}
