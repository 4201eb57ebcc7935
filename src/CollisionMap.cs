/*
 * Declares a collision type enumeration whose only value is NONE, zero.
 */
namespace SelroBex
{
    public class CollisionMap
    {
        public enum CollisionType
        {
            NONE = 0
        }
    }
}
