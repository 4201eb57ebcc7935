using Microsoft.Xna.Framework;

namespace SelroBex
{
    // an entity the AI can walk to, the point to walk to and the path length
    public struct EntityMoveToPointTupel_t
    {
        /// <summary>
        /// A plain struct, so assigning it copies all three fields.
        /// </summary>
        public Entity entity;
        public Vector3 pointToMoveTo;
        public float distance;
    }
}
