// Stands in for XNA's Xbox avatar API: descriptions are bytes, the renderer is ready at once and draws a plain body.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Graphics;
using SelroBex;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class AvatarDescription
    {
        const int DescriptionSize = 1021;
        static readonly Random random = new Random();

        public AvatarDescription(byte[] data)
        {
            Description = data;
        }

        public byte[] Description { get; private set; }

        public bool IsValid { get { return Description != null && Description.Length == DescriptionSize; } }

        /// <summary>
        /// Every description gives a height of 1.4 here, whereas XNA computes the height from the
        /// avatar's description.
        /// </summary>
        public float Height { get { return 1.4f; } }

        public static AvatarDescription CreateRandom()
        {
            byte[] data = new byte[DescriptionSize];
            lock (random)
            {
                random.NextBytes(data);
            }
            return new AvatarDescription(data);
        }

        /// <summary>
        /// Completes at once with bytes derived from the gamertag, so a gamer always gets the same
        /// random description; XNA fetches the gamer's actual avatar asynchronously.
        /// </summary>
        public static IAsyncResult BeginGetFromGamer(Gamer gamer, AsyncCallback callback, object state)
        {
            int seed = 0;
            foreach (char c in gamer.Gamertag ?? "")
            {
                seed = seed * 31 + c;
            }
            byte[] data = new byte[DescriptionSize];
            new Random(seed).NextBytes(data);
            return CompletedAsyncResult.Complete(new AvatarDescription(data), callback, state);
        }

        public static AvatarDescription EndGetFromGamer(IAsyncResult result)
        {
            return (AvatarDescription)CompletedAsyncResult.End(result);
        }
    }

    public enum AvatarRendererState
    {
        Ready
    }

    public enum AvatarEye
    {
        Neutral,
        Angry,
        Blink
    }

    public enum AvatarEyebrow
    {
        Neutral,
        Angry
    }

    public enum AvatarMouth
    {
        Neutral,
        Angry
    }

    public struct AvatarExpression
    {
        public AvatarEye LeftEye { get; set; }
        public AvatarEye RightEye { get; set; }
        public AvatarEyebrow LeftEyebrow { get; set; }
        public AvatarEyebrow RightEyebrow { get; set; }
        public AvatarMouth Mouth { get; set; }
    }

    public class AvatarRenderer : IDisposable
    {
        const int HeadBone = 19;
        static readonly ReadOnlyCollection<Matrix> bindPose = new ReadOnlyCollection<Matrix>(AvatarModel.bindPoses);
        static readonly Matrix[] absolute = new Matrix[71];
        static readonly VertexPositionNormalTexture[] cube = new VertexPositionNormalTexture[24];
        static readonly VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[71 * 24];
        static readonly short[] indices = new short[71 * 36];
        static BasicEffect effect;

        readonly Vector3 bodyColor;
        readonly Vector3 skinColor;

        static AvatarRenderer()
        {
            Vector3[] normals = { Vector3.Right, Vector3.Left, Vector3.Up, Vector3.Down, Vector3.Backward, Vector3.Forward };
            short[] quad = { 0, 1, 2, 1, 3, 2 };
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = normals[f];
                Vector3 a = new Vector3(n.Y, n.Z, n.X);
                Vector3 b = Vector3.Cross(n, a);
                for (int c = 0; c < 4; c++)
                {
                    cube[f * 4 + c] = new VertexPositionNormalTexture((n + ((c & 1) == 0 ? -a : a) + ((c & 2) == 0 ? -b : b)) * 0.5f, n, Vector2.Zero);
                }
            }
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = (short)(i / 6 * 4 + quad[i % 6]);
            }
        }

        /// <summary>
        /// useLoadingEffect is ignored here.
        /// </summary>
        public AvatarRenderer(AvatarDescription avatarDescription, bool useLoadingEffect)
        {
            byte[] d = avatarDescription.Description;
            bodyColor = new Color(d[0], d[1], d[2]).ToVector3();
            skinColor = Vector3.Lerp(new Vector3(1f, 0.85f, 0.7f), new Vector3(0.45f, 0.3f, 0.2f), d[3] / 255f);
            World = View = Projection = Matrix.Identity;
        }

        /// <summary>
        /// Always Ready here, so a new renderer can draw at once; XNA renderers start in the
        /// Loading state.
        /// </summary>
        public AvatarRendererState State { get { return AvatarRendererState.Ready; } }
        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Vector3 AmbientLightColor { get; set; }
        public Vector3 LightColor { get; set; }
        public Vector3 LightDirection { get; set; }
        public ReadOnlyCollection<Matrix> BindPose { get { return bindPose; } }

        /// <summary>
        /// Draws boxes along the bones plus a head cube and ignores the expression, unlike XNA,
        /// which draws the avatar mesh with it.
        /// </summary>
        public void Draw(IList<Matrix> bones, AvatarExpression expression)
        {
            GraphicsDevice device = GameApp.graphics.GraphicsDevice;
            if (effect == null || effect.GraphicsDevice != device)
            {
                effect = new BasicEffect(device);
                effect.LightingEnabled = true;
                effect.SpecularColor = Vector3.Zero;
            }
            int numBoxes = 0;
            for (int i = 0; i < absolute.Length; i++)
            {
                absolute[i] = bones[i] * bindPose[i];
                if (i == 0)
                {
                    continue;
                }
                absolute[i] *= absolute[AvatarModel.parentBones[i]];
                Vector3 from = absolute[AvatarModel.parentBones[i]].Translation;
                Vector3 to = absolute[i].Translation;
                float length = Vector3.Distance(from, to);
                if (length < 0.001f)
                {
                    continue;
                }
                Vector3 direction = (to - from) / length;
                float thickness = MathHelper.Clamp(length * 0.4f, 0.02f, 0.09f);
                Matrix box = Matrix.CreateScale(thickness, thickness, length) *
                    Matrix.CreateWorld((from + to) * 0.5f, direction, Math.Abs(direction.Y) > 0.9f ? Vector3.Right : Vector3.Up);
                for (int c = 0; c < cube.Length; c++)
                {
                    vertices[numBoxes * 24 + c] = new VertexPositionNormalTexture(Vector3.Transform(cube[c].Position, box), Vector3.Normalize(Vector3.TransformNormal(cube[c].Normal, box)), Vector2.Zero);
                }
                numBoxes++;
            }

            BlendState blendState = device.BlendState;
            DepthStencilState depthStencilState = device.DepthStencilState;
            RasterizerState rasterizerState = device.RasterizerState;
            device.BlendState = BlendState.Opaque;
            device.DepthStencilState = DepthStencilState.Default;
            device.RasterizerState = RasterizerState.CullNone;

            effect.View = View;
            effect.Projection = Projection;
            effect.AmbientLightColor = AmbientLightColor;
            effect.DirectionalLight0.Enabled = true;
            effect.DirectionalLight0.DiffuseColor = LightColor;
            effect.DirectionalLight0.Direction = LightDirection.LengthSquared() > 0 ? Vector3.Normalize(LightDirection) : Vector3.Down;
            effect.DirectionalLight0.SpecularColor = Vector3.Zero;
            effect.World = World;
            effect.DiffuseColor = bodyColor;
            effect.CurrentTechnique.Passes[0].Apply();
            if (numBoxes > 0)
            {
                device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, 0, numBoxes * 24, indices, 0, numBoxes * 12);
            }
            effect.World = Matrix.CreateScale(0.22f) * Matrix.CreateTranslation(0, 0.1f, 0) * absolute[HeadBone] * World;
            effect.DiffuseColor = skinColor;
            effect.CurrentTechnique.Passes[0].Apply();
            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, cube, 0, 24, indices, 0, 12);

            device.BlendState = blendState;
            device.DepthStencilState = depthStencilState;
            device.RasterizerState = rasterizerState;
        }

        public void Dispose()
        {
        }
    }
}
