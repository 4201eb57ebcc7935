/*
 * Groups the five shader parameters that Camera.setEffect fills. Each effect looks these up by
 * name once, and the camera can then set world, view, projection, their product and the eye
 * position in a single call.
 */
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    public class CameraEffectParameters
    {
        public EffectParameter world;
        public EffectParameter view;
        public EffectParameter projection;
        public EffectParameter worldViewProj;
        public EffectParameter cameraPosition;

        public CameraEffectParameters(EffectParameter world, EffectParameter view, EffectParameter projection, EffectParameter worldViewProj, EffectParameter cameraPosition)
        {
            this.world = world;
            this.view = view;
            this.projection = projection;
            this.worldViewProj = worldViewProj;
            this.cameraPosition = cameraPosition;
        }
    }
}
