/*
 * Holds the active 3D camera's world, view and projection matrices and writes them into shader
 * parameters. forUserview should run each frame before setEffect. It saves the previous view and
 * projection, then rebuilds the view from the user's position and angles and the projection from
 * the zoom. IntersectionData and ParticleRenderComponent both read the static iCamera, so it must
 * be assigned before they run.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    public class Camera
    {
        public static Camera iCamera;

        private const float FIELD_OF_VIEW = MathHelper.PiOver4;
        private const float NEAR_PLANE = 1f;
        private const float FAR_PLANE = 8192f;

        public Matrix world = Matrix.Identity;
        public Matrix view = Matrix.Identity;
        public Matrix projection;
        public Matrix prevView = Matrix.Identity;
        public Matrix prevProjection;
        public Vector3 position;
        public int viewportWidth;
        public int viewportHeight;

        public Camera(GraphicsDevice graphics)
        {
            viewportWidth = graphics.Viewport.Width;
            viewportHeight = graphics.Viewport.Height;
            // With zoom 1 the field of view is PiOver4 (45 degrees), and the current and previous
            // projections start out equal.
            projection = prevProjection = getProjection(1f);
        }

        public static Matrix getView(ref Vector3 position, ref Vector3 angle)
        {
            Vector3 tiltAxis = new Vector3(1, 0, 0);
            Common.yawRotate(ref tiltAxis, angle.Y);
            // Builds the camera's world transform as roll, then yaw, then pitch around the yawed X
            // axis, then translation, applied left to right in XNA's row-vector order. Inverting
            // it gives the view matrix, which maps world space into camera space.
            return Matrix.Invert(Matrix.CreateRotationZ(angle.Z) * Matrix.CreateRotationY(angle.Y) * Matrix.CreateFromAxisAngle(tiltAxis, angle.X) * Matrix.CreateTranslation(position));
        }

        public Matrix getProjection(float zoom)
        {
            // The zoom scales the vertical field of view, so values below 1 narrow it. The aspect
            // ratio comes from the viewport size taken in the constructor.
            return Matrix.CreatePerspectiveFieldOfView(FIELD_OF_VIEW * zoom, (float)viewportWidth / (float)viewportHeight, NEAR_PLANE, FAR_PLANE);
        }

        public void forUserview(UserViewData userViewData)
        {
            // These are saved before being overwritten, so prevView and prevProjection hold the
            // previous call's matrices.
            prevView = view;
            prevProjection = projection;
            position = userViewData.cameraLocation.getPosition();
            view = getView(ref position, ref userViewData.cameraAngle);
            projection = getProjection(userViewData.cameraZoom);
        }

        public void setEffect(CameraEffectParameters parameters)
        {
            setEffect(parameters, world);
        }

        public void setEffect(CameraEffectParameters parameters, Matrix world)
        {
            parameters.world.SetValue(world);
            parameters.view.SetValue(view);
            parameters.projection.SetValue(projection);
            // The product is taken in world, view, projection order to match XNA's row-vector
            // convention.
            parameters.worldViewProj.SetValue(world * view * projection);
            parameters.cameraPosition.SetValue(position);
        }
    }
}
