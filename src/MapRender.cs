/*
 * Renders a map frame with deferred shading. Map geometry and visible entities are drawn into
 * several screen-sized render targets, point lights are added into a light target, and a
 * full-screen gather pass combines them into a result image. A depth-of-field or motion-blur pass
 * then writes that image into an external target, which an FXAA pass can resolve afterwards. Init
 * must run once before anything else, because it creates every render target, the shared
 * full-screen quad, and the cached effect parameters and techniques. Every pass uses the same
 * effect object, so textures and matrices set by one method stay bound for later ones; Gather, for
 * example, binds nothing itself and relies on renderDeferred having set its inputs.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
    /// <summary>
    /// All state is static, so there is one set of render targets per process, sized to the
    /// viewport as it was when Init ran.
    /// </summary>
    class MapRender
    {
        /// <summary>
        /// Two triangles, (0,1,2) and (2,3,0), over the four screen-quad corners. Every full-screen
        /// draw here uses them with a primitive count of 2.
        /// </summary>
        private static short[] clearQuadIndexBuffer = new short[] { 0, 1, 2, 2, 3, 0 };

        /// <summary>
        /// Clip-space corners (-1,1), (1,1), (1,-1), (-1,-1) in that order, built by Init with
        /// texture coordinates shifted by half a pixel.
        /// </summary>
        private static VertexPositionTexture[] screenQuadVertices;

        //TEXTURE RESULT
        private static RenderTarget2D resultRT;
        /// <summary>
        /// Receives the summed point-light contributions. Its size also supplies the half-pixel
        /// value in the DOF and motion blur passes.
        /// </summary>
        private static RenderTarget2D lightRT;
        private static RenderTarget2D fullbrightRT;
        private static RenderTarget2D normalRT;
        private static RenderTarget2D diffuseRT;
        private static RenderTarget2D lightmapTexcoordURT;
        private static RenderTarget2D lightmapTexcoordVRT;
        private static RenderTarget2D depthRT;

        //DEFERRED SHADING
        private static Effect effect = null;
        /// <summary>
        /// Per-light values, set again for each light inside renderLights.
        /// </summary>
        private static EffectParameter effectParameterLightPosition = null;
        private static EffectParameter effectParameterLightRange = null;
        private static EffectParameter effectParameterLightColor = null;
        //CAMERA
        private static CameraEffectParameters effectCameraParameters = null;
        private static EffectParameter effectParameterHalfPixel = null;
        private static EffectParameter effectParameterInvViewProjTransform = null;
        /// <summary>
        /// The previous frame's view times projection, not inverted, used only by the motion blur
        /// pass.
        /// </summary>
        private static EffectParameter effectParameterPrevViewProjTransform = null;
        //TEXTURES
        private static EffectParameter effectParameterDiffuseTexture = null;
        private static EffectParameter effectParameterFullbrightTexture = null;
        private static EffectParameter effectParameterNormalTexture = null;
        private static EffectParameter effectParameterDepthTexture = null;
        //LIGHTMAPPING
        private static EffectParameter effectParameterLightmapTexcoordsUTexture = null;
        private static EffectParameter effectParameterLightmapTexcoordsVTexture = null;
        private static EffectParameter effectParameterLightmapTexture = null;
        private static EffectParameter effectParameterIlluminationTexture = null;
        //TECHNIQUES
        private static EffectTechnique techniqueClear = null;
        private static EffectTechnique techniquePointlight = null;
        private static EffectTechnique techniqueGather = null;
        private static EffectTechnique techniqueDOF = null;
        private static EffectTechnique techniqueMBLUR = null;//MOTION BLUR
        private static EffectTechnique techniqueFXAA = null;//FAST APPROXIMATE ANTI-ALIASING

        /// <summary>
        /// Must run once the viewport has its final size. Every target and the half-pixel offset
        /// are sized from it here and never resized, so a later resolution change needs Init to run
        /// again.
        /// </summary>
        public static void Init(GraphicsDevice graphics, Microsoft.Xna.Framework.Content.ContentManager contentManager)
        {
            Vector2 hp;

            float border = 0.5f;

            // Example: a 1280x720 viewport gives hp = (0.000390625, 0.000694), half a pixel in
            // texture coordinates. Shifting the quad's coordinates by it lines texel centres up
            // with pixel centres under the Direct3D 9 rasterisation rules XNA follows.
            hp = new Vector2(border / graphics.Viewport.Width, border / graphics.Viewport.Height);

            // Texture v grows downwards while clip-space y grows upwards. So the top-left corner
            // (-1,1) takes uv (0,0) plus the offset, and the bottom-right corner (1,-1) takes
            // (1,1) plus it.
            screenQuadVertices = new VertexPositionTexture[]{
                    new VertexPositionTexture(new Vector3(-1, 1, 0), new Vector2(hp.X, hp.Y)),
                    new VertexPositionTexture(new Vector3(1, 1, 0), new Vector2(1+hp.X, hp.Y)),
                    new VertexPositionTexture(new Vector3(1, -1, 0), new Vector2(1+hp.X, 1+hp.Y)),
                    new VertexPositionTexture(new Vector3(-1, -1, 0), new Vector2(hp.X, 1+hp.Y))
                };


            // resultRT receives the gathered image and is then read by the DOF or motion blur
            // pass.
            resultRT = new RenderTarget2D(graphics, graphics.Viewport.Width, graphics.Viewport.Height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            lightRT = new RenderTarget2D(graphics, graphics.Viewport.Width, graphics.Viewport.Height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);

            // fullbrightRT, diffuseRT and normalRT are bound together for the first geometry pass.
            // Only fullbrightRT, bound first, carries a depth buffer, and that is the one the
            // device uses for the pass.
            fullbrightRT = new RenderTarget2D(graphics, graphics.Viewport.Width, graphics.Viewport.Height, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            diffuseRT = new RenderTarget2D(graphics, graphics.Viewport.Width, graphics.Viewport.Height, false, SurfaceFormat.Color, DepthFormat.None);
            normalRT = new RenderTarget2D(graphics, graphics.Viewport.Width, graphics.Viewport.Height, false, SurfaceFormat.Color, DepthFormat.None);
            // depthRT and the two lightmap coordinate targets use SurfaceFormat.Single, a single
            // 32-bit float channel. Their values keep full float precision instead of being cut to
            // 8 bits per channel as in the Color targets.
            depthRT = new RenderTarget2D(graphics, graphics.Viewport.Width, graphics.Viewport.Height, false, SurfaceFormat.Single, DepthFormat.Depth24Stencil8);
            lightmapTexcoordURT = new RenderTarget2D(graphics, graphics.Viewport.Width, graphics.Viewport.Height, false, SurfaceFormat.Single, DepthFormat.None);
            lightmapTexcoordVRT = new RenderTarget2D(graphics, graphics.Viewport.Width, graphics.Viewport.Height, false, SurfaceFormat.Single, DepthFormat.None);

            // Every technique and parameter below is looked up by name in this one effect, so the
            // names must match those declared in the effect file.
            effect = contentManager.Load<Effect>("Effects/deferredfx");
            // The camera matrices and position are grouped so Camera.iCamera.setEffect can fill
            // them in one call.
            effectCameraParameters = new CameraEffectParameters(effect.Parameters["worldTransform"],
                                                                effect.Parameters["viewTransform"],
                                                                effect.Parameters["projectionTransform"],
                                                                effect.Parameters["worldViewProjTransform"],
                                                                effect.Parameters["cameraPosition"]);
            effectParameterInvViewProjTransform = effect.Parameters["invViewProjTransform"];
            effectParameterPrevViewProjTransform = effect.Parameters["prevViewProjTransform"];
            effectParameterHalfPixel = effect.Parameters["halfPixel"];
            effectParameterLightPosition = effect.Parameters["lightPosition"];
            effectParameterLightRange = effect.Parameters["lightRange"];
            effectParameterLightColor = effect.Parameters["lightColor"];
            effectParameterDiffuseTexture = effect.Parameters["diffuseTexture"];
            effectParameterFullbrightTexture = effect.Parameters["fullbrightTexture"];
            effectParameterNormalTexture = effect.Parameters["normalTexture"];
            effectParameterDepthTexture = effect.Parameters["depthTexture"];
            effectParameterLightmapTexcoordsUTexture = effect.Parameters["lightmapTexcoordUTexture"];
            effectParameterLightmapTexcoordsVTexture = effect.Parameters["lightmapTexcoordVTexture"];
            effectParameterLightmapTexture = effect.Parameters["lightmapTexture"];
            effectParameterIlluminationTexture = effect.Parameters["illuminationTexture"];

            // Six techniques of the same effect: clear, point light, gather, and three
            // post-processing passes.
            techniqueClear = effect.Techniques["TDEFCLEAR"];
            techniquePointlight = effect.Techniques["TDEFPOINTLIGHT"];
            techniqueGather = effect.Techniques["TDEFGATHER"];
            techniqueDOF = effect.Techniques["DOF"];
            techniqueMBLUR = effect.Techniques["MBLUR"];
            techniqueFXAA = effect.Techniques["FXAA"];
        }
        /// <summary>
        /// Draws the full-screen quad once per pass of the clear technique into whatever target is
        /// bound. It sets no parameters, so it uses whatever values are already on the effect.
        /// </summary>
        public static void Clear()
        {
            effect.CurrentTechnique = techniqueClear;
            for (int pass = 0; pass < effect.CurrentTechnique.Passes.Count; pass++)
            {
                effect.CurrentTechnique.Passes[pass].Apply();

                GameApp.graphics.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                    screenQuadVertices, 0, 4,
                    clearQuadIndexBuffer, 0, 2);
            }
        }
        /// <summary>
        /// Runs the gather technique over the full-screen quad. It binds no textures, so
        /// renderDeferred first sets the illumination, diffuse, fullbright, normal, depth and
        /// lightmap-coordinate textures.
        /// </summary>
        public static void Gather()
        {
            effect.CurrentTechnique = techniqueGather;
            for (int pass = 0; pass < effect.CurrentTechnique.Passes.Count; pass++)
            {
                effect.CurrentTechnique.Passes[pass].Apply();

                GameApp.graphics.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                    screenQuadVertices, 0, 4,
                    clearQuadIndexBuffer, 0, 2);
            }
        }
        /// <summary>
        /// Reads resultRT and depthRT and writes into QuadRenderComponent.gameRenderTargetPreFXAA,
        /// which PresentFXAA later samples.
        /// </summary>
        public static void PresentDOF()
        {
            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.gameRenderTargetPreFXAA);
            GameApp.graphics.GraphicsDevice.Clear(Color.Black);

            effect.CurrentTechnique = techniqueDOF;
            Vector2 hp = new Vector2();
            // The half pixel is taken from lightRT, which was created at the same viewport size as
            // resultRT, the texture actually sampled.
            hp.X = 0.5f / lightRT.Width;
            hp.Y = 0.5f / lightRT.Height;
            effectParameterHalfPixel.SetValue(hp);
            effectParameterDiffuseTexture.SetValue(resultRT);
            effectParameterDepthTexture.SetValue(depthRT);
            Camera.iCamera.setEffect(effectCameraParameters);
            // Inverse of the current camera's view times projection, in XNA's row-vector order of
            // world, then view, then projection.
            effectParameterInvViewProjTransform.SetValue(Matrix.Invert(Camera.iCamera.view * Camera.iCamera.projection));

            for (int i = 0; i < effect.CurrentTechnique.Passes.Count; i++)
            {
                effect.CurrentTechnique.Passes[i].Apply();

                GameApp.graphics.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                    screenQuadVertices, 0, 4,
                    clearQuadIndexBuffer, 0, 2);
            }
        }
        /// <summary>
        /// Same steps as PresentDOF but with the motion blur technique, which also receives the
        /// previous frame's camera matrices.
        /// </summary>
        public static void PresentMotionBlur()
        {
            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.gameRenderTargetPreFXAA);
            GameApp.graphics.GraphicsDevice.Clear(Color.Black);

            effect.CurrentTechnique = techniqueMBLUR;
            Vector2 hp = new Vector2();
            hp.X = 0.5f / lightRT.Width;
            hp.Y = 0.5f / lightRT.Height;
            effectParameterHalfPixel.SetValue(hp);
            effectParameterDiffuseTexture.SetValue(resultRT);
            effectParameterDepthTexture.SetValue(depthRT);
            Camera.iCamera.setEffect(effectCameraParameters);
            effectParameterInvViewProjTransform.SetValue(Matrix.Invert(Camera.iCamera.view * Camera.iCamera.projection));
            // Not inverted, unlike the current matrix above; prevView and prevProjection come from
            // the camera.
            effectParameterPrevViewProjTransform.SetValue(Camera.iCamera.prevView * Camera.iCamera.prevProjection);

            for (int i = 0; i < effect.CurrentTechnique.Passes.Count; i++)
            {
                effect.CurrentTechnique.Passes[i].Apply();

                GameApp.graphics.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                    screenQuadVertices, 0, 4,
                    clearQuadIndexBuffer, 0, 2);
            }
        }
        /// <summary>
        /// Samples gameRenderTargetPreFXAA, so it must follow PresentDOF or PresentMotionBlur, and
        /// writes gameRenderTarget. Its half pixel uses that target's own size, which need not
        /// equal the map render targets' size.
        /// </summary>
        public static void PresentFXAA()
        {
            GameApp.graphics.GraphicsDevice.SetRenderTarget(QuadRenderComponent.gameRenderTarget);
            GameApp.graphics.GraphicsDevice.Clear(Color.Black);

            effect.CurrentTechnique = techniqueFXAA;
            effectParameterHalfPixel.SetValue(new Vector2(0.5f / QuadRenderComponent.gameRenderTargetPreFXAA.Width, 0.5f / QuadRenderComponent.gameRenderTargetPreFXAA.Height));
            effectParameterDiffuseTexture.SetValue(QuadRenderComponent.gameRenderTargetPreFXAA);

            for (int pass = 0; pass < effect.CurrentTechnique.Passes.Count; pass++)
            {
                effect.CurrentTechnique.Passes[pass].Apply();
                GameApp.graphics.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                    screenQuadVertices, 0, 4,
                    clearQuadIndexBuffer, 0, 2);
            }
        }
        /// <summary>
        /// Fills lightRT by drawing model 0's mesh once per visible light, scaled to the light's
        /// range, then draws entities flagged XC_FLAG_NO_INTERACTION into the same target. It
        /// samples the depth, normal, diffuse and lightmap-coordinate targets, so both geometry
        /// passes in renderDeferred must have run first.
        /// </summary>
        public static void renderLights(MapRes mapRes)
        {
            GameApp.graphics.GraphicsDevice.SetRenderTarget(lightRT);
            GameApp.graphics.GraphicsDevice.Clear(Color.Black);
            // The black clear is followed by one full-screen pass of the clear technique.
            MapRender.Clear();

            effect.CurrentTechnique = techniquePointlight;

            //set effect parameters
            int i;
            Vector2 hp = new Vector2();
            hp.X = 0.5f / MapRender.lightRT.Width;
            hp.Y = 0.5f / MapRender.lightRT.Height;
            // These textures are the same for every light, so they are set once before the loop.
            effectParameterHalfPixel.SetValue(hp);
            effectParameterDiffuseTexture.SetValue(MapRender.diffuseRT);
            effectParameterNormalTexture.SetValue(MapRender.normalRT);
            effectParameterDepthTexture.SetValue(MapRender.depthRT);
            effectParameterLightmapTexcoordsUTexture.SetValue(MapRender.lightmapTexcoordURT);
            effectParameterLightmapTexcoordsVTexture.SetValue(MapRender.lightmapTexcoordVRT);

            MapLight mapLight;
            Vector3 lightPosition;
            Texture2D lightShadowTexture;
            Matrix matrixLightWorld;

            Microsoft.Xna.Framework.Graphics.Model model;
            EffectPassCollection xnaTechniquePasses;
            int xnaTechniquePassesCount;
            GraphicsDevice xnaGraphicsDevice;
            for (i = 0; i < mapRes.iMapGeometry.light.Count; i++)
            {
                mapLight = mapRes.iMapGeometry.light[i];
                // Hidden lights are skipped entirely. With no visible lights, lightRT holds only
                // the result of the clear pass.
                if (!mapLight.isVisible)
                    continue;

                lightPosition = mapLight.location.getPosition();
                // A shadowmapIndex of -1 means the light has no shadow map, and particle texture 1
                // is bound instead. Both branches set the slot, so it never keeps the previous
                // light's shadow map.
                if (mapLight.shadowmapIndex != -1)
                {
                    // Only entry 0 for that shadow map index is used.
                    effectParameterLightmapTexture.SetValue(mapRes.iMapGeometry.shadowmap[mapLight.shadowmapIndex][0].texture2D);
                }
                else
                {
                    lightShadowTexture = ResParticleTexture.getTexture(1);
                    effectParameterLightmapTexture.SetValue(lightShadowTexture);
                }

                // Scales the mesh by the range, then moves it to the light. Example: range 300 at
                // (10, 0, 5) scales every axis by 300 and then translates to (10, 0, 5).
                // Translating first would scale the offset as well.
                matrixLightWorld = Matrix.CreateScale(mapLight.range) * Matrix.CreateTranslation(lightPosition);
                // The camera parameters receive this light's world matrix, so each light's mesh is
                // placed at that light.
                Camera.iCamera.setEffect(effectCameraParameters, matrixLightWorld);
                effectParameterInvViewProjTransform.SetValue(Matrix.Invert(Camera.iCamera.view * Camera.iCamera.projection));
                effectParameterLightPosition.SetValue(lightPosition);
                effectParameterLightRange.SetValue(mapLight.range);
                effectParameterLightColor.SetValue(mapLight.color);

                // The same model, index 0, is fetched for every light.
                model = ModelRes.iModelRes.getModel(0).xnaModel;
                xnaTechniquePasses = effect.CurrentTechnique.Passes;
                xnaTechniquePassesCount = xnaTechniquePasses.Count;
                for (int m = 0; m < model.Meshes.Count; m++)
                {
                    Microsoft.Xna.Framework.Graphics.ModelMesh modelMesh = model.Meshes[m];

                    int numModelMeshParts = modelMesh.MeshParts.Count;
                    for (int j = 0; j < numModelMeshParts; j++)
                    {
                        Microsoft.Xna.Framework.Graphics.ModelMeshPart modelMeshPart = modelMesh.MeshParts[j];

                        // Mesh parts with no vertices or no primitives are skipped rather than
                        // drawn.
                        if (modelMeshPart.NumVertices == 0 || modelMeshPart.PrimitiveCount == 0)
                            continue;

                        // Vertex and index buffers are bound directly instead of calling
                        // ModelMesh.Draw, so the point-light technique's passes are applied
                        // instead of the model's own effects.
                        xnaGraphicsDevice = modelMeshPart.VertexBuffer.GraphicsDevice;
                        xnaGraphicsDevice.SetVertexBuffer(modelMeshPart.VertexBuffer);
                        xnaGraphicsDevice.Indices = modelMeshPart.IndexBuffer;

                        for (int k = 0; k < xnaTechniquePassesCount; k++)
                        {
                            xnaTechniquePasses[k].Apply();
                            // VertexOffset is the base vertex added to each index. minVertexIndex
                            // 0 together with NumVertices gives the range of vertices the part's
                            // indices use.
                            xnaGraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, modelMeshPart.VertexOffset, 0, modelMeshPart.NumVertices, modelMeshPart.StartIndex, modelMeshPart.PrimitiveCount);
                        }
                    }
                }
            }

            // Entities with XC_FLAG_NO_INTERACTION set are kept out of both geometry passes in
            // renderDeferred. They are drawn here instead, on top of the lights in lightRT, with
            // the map effect switched to its decal technique.
            MapPolyhedronTriangles.drawEffect.CurrentTechnique = MapPolyhedronTriangles.effectTechnique_TDECAL;

            for (int i2 = 0; i2 < mapRes.iMapVisibility.numVisibleEntities; i2++)
            {
                if ((mapRes.iMapVisibility.visibleEntity[i2].flags & Entity.XC_FLAG_NO_INTERACTION) != 0)
                {
                    mapRes.iMapVisibility.visibleEntity[i2].draw(true);
                }
            }
        }
        /// <summary>
        /// Runs the frame in a fixed order: two geometry passes, lights, gather, flagged entities,
        /// effects, then one present pass. Each later step samples targets written by earlier ones,
        /// so moving a step earlier makes it read cleared or stale data.
        /// </summary>
        public static void renderDeferred(UserViewData userViewData, MapRes mapRes)
        {
            // Avatar visibility is off for the geometry, light and gather passes and is switched
            // back on after Gather, just before the entity draw loop that follows.
            mapRes.setAvatarVisibility(false);

            //gather diffuse, normals, fullbright
            GameApp.graphics.GraphicsDevice.SetRenderTargets(
                new RenderTargetBinding(fullbrightRT),
                new RenderTargetBinding(diffuseRT),
                new RenderTargetBinding(normalRT));
            // With three targets bound, this clear sets each of them to black.
            GameApp.graphics.GraphicsDevice.Clear(Color.Black);

            MapPolyhedronTriangles.drawEffect.CurrentTechnique = MapPolyhedronTriangles.effectTechnique_TDEF;
            Camera.iCamera.setEffect(MapPolyhedronTriangles.effectParameterCamera);
            GameApp.graphics.GraphicsDevice.SetVertexBuffer(mapRes.iMapGeometry.triStripVertexBuffer);
            // Map triangles are drawn with the TDEF technique into fullbright, diffuse and normal.
            // Entities then do the same with the model effects' TDEF techniques.
            MapPolyhedronTriangles.drawAllDeferred(mapRes.iMapGeometry);

            Model.drawEffectSkinned.CurrentTechnique = Model.drawEffectSkinnedEffectTechnique_TDEF;
            Model.drawEffectStatic.CurrentTechnique = Model.drawEffectStaticEffectTechnique_TDEF;

            for (int i = 0; i < mapRes.iMapVisibility.numVisibleEntities; i++)
            {
                // Only entities without XC_FLAG_NO_INTERACTION enter these passes; the others are
                // drawn in renderLights.
                if ((mapRes.iMapVisibility.visibleEntity[i].flags & Entity.XC_FLAG_NO_INTERACTION) == 0)
                {
                    mapRes.iMapVisibility.visibleEntity[i].draw(true);
                }
            }

            //scene float depth, lightmap U, lightmap V
            //dump geometry
            GameApp.graphics.GraphicsDevice.SetRenderTargets(
                new RenderTargetBinding(depthRT),
                new RenderTargetBinding(lightmapTexcoordURT),
                new RenderTargetBinding(lightmapTexcoordVRT));
            // The second pass redraws the same map and entity set into depth and the two
            // lightmap-coordinate targets. It uses drawAllNoTextures and passes false to each
            // entity's draw, where the first pass passed true.
            GameApp.graphics.GraphicsDevice.Clear(Color.Black);

            MapPolyhedronTriangles.drawEffect.CurrentTechnique = MapPolyhedronTriangles.effectTechnique_TDEF2;
            Camera.iCamera.setEffect(MapPolyhedronTriangles.effectParameterCamera);
            GameApp.graphics.GraphicsDevice.SetVertexBuffer(mapRes.iMapGeometry.triStripVertexBuffer);
            MapPolyhedronTriangles.drawAllNoTextures(mapRes.iMapGeometry);

            Model.drawEffectSkinned.CurrentTechnique = Model.drawEffectSkinnedEffectTechnique_TDEF2;
            Model.drawEffectStatic.CurrentTechnique = Model.drawEffectStaticEffectTechnique_TDEF2;

            for (int i = 0; i < mapRes.iMapVisibility.numVisibleEntities; i++)
            {
                if ((mapRes.iMapVisibility.visibleEntity[i].flags & Entity.XC_FLAG_NO_INTERACTION) == 0)
                {
                    mapRes.iMapVisibility.visibleEntity[i].draw(false);
                }
            }

            //light RT
            renderLights(mapRes);

            //gather illumination 
            GameApp.graphics.GraphicsDevice.SetRenderTarget(resultRT);
            // Gather writes here, and the entity and effect draws below land on top of the
            // gathered image.
            GameApp.graphics.GraphicsDevice.Clear(Color.Black);

            // All gather inputs are bound again here. renderLights changed parameters on the
            // shared effect, and Gather sets none of its own.
            effectParameterIlluminationTexture.SetValue(lightRT);
            effectParameterDiffuseTexture.SetValue(diffuseRT);
            effectParameterFullbrightTexture.SetValue(fullbrightRT);
            effectParameterNormalTexture.SetValue(normalRT);
            effectParameterDepthTexture.SetValue(depthRT);
            effectParameterLightmapTexcoordsUTexture.SetValue(lightmapTexcoordURT);
            effectParameterLightmapTexcoordsVTexture.SetValue(lightmapTexcoordVRT);

            Gather();

            mapRes.setAvatarVisibility(true);

            //draw avatars
            for (int i = 0; i < mapRes.iMapVisibility.numVisibleEntities; i++)
            {
                // Entities with flag bit 0x2 set are drawn straight into resultRT after the
                // gather, on top of the lit image.
                if ((mapRes.iMapVisibility.visibleEntity[i].flags & 0x2) != 0)
                {
                    mapRes.iMapVisibility.visibleEntity[i].draw(true);
                }
            }

            //theend
            for (int i = 0; i < mapRes.iMapVisibility.numVisibleEntities; i++)
            {
                // drawFX runs for the same entities that entered the geometry passes, those
                // without XC_FLAG_NO_INTERACTION.
                if ((mapRes.iMapVisibility.visibleEntity[i].flags & Entity.XC_FLAG_NO_INTERACTION) == 0)
                {
                    mapRes.iMapVisibility.visibleEntity[i].drawFX();
                }
            }
            // The scope crosshair view gets depth of field and any other view gets motion blur.
            // Both write gameRenderTargetPreFXAA and leave the PresentFXAA call to the caller.
            if (userViewData.drawScopeCrosshair)
            {
                PresentDOF();
            }
            else
            {
                PresentMotionBlur();
            }
        }
    }
}
