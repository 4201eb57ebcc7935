/*
 * A decal, such as a scorch mark, drawn onto nearby map surfaces and faded out over its lifetime.
 * create sets a cube-shaped volume and visibility box of half-size decalSize around the position.
 * draw finds the map polyhedra that touch the collision box and redraws their triangles with the
 * decal shader parameters. A maxLifetime of 0 makes the decal permanent at full opacity. kill
 * forces removal on the next predictFrame, and updatePosition lets an owner move the decal and
 * switch drawing on or off.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Audio;

namespace SelroBex
{
    public class EntityDecal : Entity
    {
        int lifetime;
        /// <summary>
        /// Opacity divisor; 0 marks a decal that never expires.
        /// </summary>
        int maxLifetime;
        float decalSize;
        int textureIndex;
        bool doDraw;

        /// <summary>
        /// Returns the decal so a caller can later move it or kill it; pass lifetime 0 for a
        /// permanent one.
        /// </summary>
        public static EntityDecal create(MapLocation location, int particleTextureIndex, int lifetime, float decalSize)
        {

            EntityDecal decal = new EntityDecal();
            decal.location = MapLocation.create(location, decal);
            decal.volumeDimensions = new Vector3(decalSize, decalSize, decalSize);
            decal.location.attach();
            decal.updateCurrentTransformation();
            decal.updateBoundingBox();
            // Visibility box is the position ± decalSize on each axis: position (10,0,0) with size
            // 64 spans X from -54 to 74.
            decal.visibilityBBox.min = decal.location.getPosition();
            decal.visibilityBBox.max = decal.visibilityBBox.min;
            decal.visibilityBBox.min -= new Vector3(decalSize, decalSize, decalSize);
            decal.visibilityBBox.max += new Vector3(decalSize, decalSize, decalSize);
            decal.maxLifetime = lifetime;
            decal.lifetime = lifetime;
            decal.decalSize = decalSize;
            decal.textureIndex = particleTextureIndex;
            decal.flags |= XC_FLAG_NO_INTERACTION;
            decal.doDraw = true;
            return decal;
        }

        /// <summary>
        /// Setting maxLifetime to 1 gets past the permanent check, and lifetime -1 is already
        /// negative. The next predictFrame therefore removes the decal, even one created as
        /// permanent.
        /// </summary>
        public void kill() {
            maxLifetime = 1;
            lifetime = -1;
        }

        /// <summary>
        /// Moves the decal, then refreshes its bounding box and transform so draw picks polyhedra
        /// at the new spot; draw=false hides it without removing it.
        /// </summary>
        public void updatePosition(Vector3 pos, bool draw)
        {
            location.setPosition(pos);
            updateBoundingBox();
            updateCurrentTransformation();
            doDraw = draw;
        }

        /// <summary>
        /// Permanent decals (maxLifetime 0) keep counting lifetime down but are never removed here.
        /// </summary>
        public override int predictFrame(int ms) /* Needs mutex protection */ /* Data members needed: flags, lifetime, XC_FLAG_TIME_REMOVED */
        {
            lifetime -= ms;
            if (lifetime < 0 && maxLifetime != 0)
            {
                return EntityDefines.REMOVE_ENTITY;
            }
            return EntityDefines.STAY_ENTITY;
        }

        public override void draw(bool shaderUsesTextures)
        {
            if (!doDraw) { return; }
            int i, n;
            int[] polyhedra;
            // Collects the polyhedra touching the collision box, searching from this location's
            // first polyhedron; n and polyhedra list the ones to redraw.
            location.catchPolyhedra(0, ref collisionBBox, location.getPolyhedronNum(0), out n, out polyhedra);

            MapRes map = location.getMap();

            MapPolyhedronTriangles.effectParameterDecalTexture.SetValue(ResParticleTexture.getTexture(textureIndex));
            MapPolyhedronTriangles.effectParameterDecalPosition.SetValue(location.getPosition());
            MapPolyhedronTriangles.effectParameterDecalSize.SetValue(decalSize);
            if (maxLifetime != 0)
            {
                // Linear fade from 1 to 0. With the 15000 ms scorch mark, opacity is 0.5 after
                // 7500 ms.
                MapPolyhedronTriangles.effectParameterDecalOpacity.SetValue((float)(lifetime) / (float)(maxLifetime));
            }
            else
            {
                MapPolyhedronTriangles.effectParameterDecalOpacity.SetValue(1f);
            }
            // Binds the map's shared vertex buffer once; each triangle list below draws from it.
            GameApp.graphics.GraphicsDevice.SetVertexBuffer(map.iMapGeometry.triStripVertexBuffer);
            for (i = 0; i < n; i++)
            {
                map.iMapGeometry.triList[polyhedra[i]].draw();
            }
        }
    }

}
