/*
 * Wraps a loaded XNA model with its offset and scale, bone transforms and bounding box, and draws
 * it with one of two copies of a single effect, chosen by whether the model is skinned. Init must
 * load the effects before any Model is built. Each drawn instance can keep its own
 * ModelAnimationState from getModelAnimationStateInstance. animate refills that state's bone
 * matrices from the bind pose plus any pose modifications, and draw and GetPositionForBone use
 * those matrices, or the model's own bind-pose matrices when the state is null.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
	public class ModelStruct_t
	{
		public int		modelId;
		public bool		animated;
		public int[]	avatarBoneMapping = null;	// model bone -> avatar bone, -1 for none
		public Vector3	offset;
		public float	scale;
	}

	public class Model
	{
		public static Effect drawEffectSkinned;
		public static Effect drawEffectStatic;
		public static EffectTechnique drawEffectSkinnedEffectTechnique_AVPOV;
		public static EffectTechnique drawEffectSkinnedEffectTechnique_TDEF;
		public static EffectTechnique drawEffectSkinnedEffectTechnique_TDEF2;
		public static EffectTechnique drawEffectStaticEffectTechnique_AVPOV;
		public static EffectTechnique drawEffectStaticEffectTechnique_TDEF;
		public static EffectTechnique drawEffectStaticEffectTechnique_TDEF2;
		public static EffectParameter drawEffectSkinnedParameterLightColor;
		public static EffectParameter drawEffectSkinnedParameterLightPosition;
		public static EffectParameter drawEffectStaticParameterLightColor;
		public static EffectParameter drawEffectStaticParameterLightPosition;
		private static CameraEffectParameters drawEffectSkinnedParameterCamera;
		private static CameraEffectParameters drawEffectStaticParameterCamera;

		public ModelStruct_t modelStruct;
		public BoundingBox bbox = new BoundingBox();
		public bool isSkinned;
		public Microsoft.Xna.Framework.Graphics.Model xnaModel;

		private Matrix[] relativeBoneTransform;
		private Matrix[] absoluteBoneTransform;
		private Matrix modelStructTransform;
		private Texture2D diffuseTexture;

		public static void Init(ContentManager content)
		{
			drawEffectSkinned = content.Load<Effect>("Effects/modelfx");
			// A clone, so the static and skinned copies keep separate parameter values and
			// techniques.
			drawEffectStatic = drawEffectSkinned.Clone();

			drawEffectSkinnedEffectTechnique_AVPOV = drawEffectSkinned.Techniques["AVPOV"];
			drawEffectSkinnedEffectTechnique_TDEF = drawEffectSkinned.Techniques["TDEF"];
			drawEffectSkinnedEffectTechnique_TDEF2 = drawEffectSkinned.Techniques["TDEF2"];
			drawEffectStaticEffectTechnique_AVPOV = drawEffectStatic.Techniques["AVPOV"];
			drawEffectStaticEffectTechnique_TDEF = drawEffectStatic.Techniques["TDEF"];
			drawEffectStaticEffectTechnique_TDEF2 = drawEffectStatic.Techniques["TDEF2"];

			drawEffectSkinnedParameterLightColor = drawEffectSkinned.Parameters["lightColor"];
			drawEffectSkinnedParameterLightPosition = drawEffectSkinned.Parameters["lightPosition"];
			drawEffectStaticParameterLightColor = drawEffectStatic.Parameters["lightColor"];
			drawEffectStaticParameterLightPosition = drawEffectStatic.Parameters["lightPosition"];

			drawEffectSkinnedParameterCamera = createCameraParameters(drawEffectSkinned);
			drawEffectStaticParameterCamera = createCameraParameters(drawEffectStatic);
		}

		private static CameraEffectParameters createCameraParameters(Effect effect)
		{
			return new CameraEffectParameters(effect.Parameters["worldTransform"],
				effect.Parameters["viewTransform"],
				effect.Parameters["projectionTransform"],
				effect.Parameters["worldViewProjTransform"],
				effect.Parameters["cameraPosition"]);
		}

		public Model(Microsoft.Xna.Framework.Graphics.Model xnaModel, ModelStruct_t modelStruct)
		{
			this.xnaModel = xnaModel;
			this.modelStruct = modelStruct;
			isSkinned = modelStruct.animated;
			// XNA multiplies row vectors, so the offset is applied before the scale and is scaled
			// too: offset (1,0,0) with scale 2 moves the origin to (2,0,0).
			modelStructTransform = Matrix.CreateTranslation(modelStruct.offset) * Matrix.CreateScale(modelStruct.scale);

			relativeBoneTransform = new Matrix[xnaModel.Bones.Count];
			absoluteBoneTransform = new Matrix[xnaModel.Bones.Count];
			xnaModel.CopyBoneTransformsTo(relativeBoneTransform);
			xnaModel.CopyAbsoluteBoneTransformsTo(absoluteBoneTransform);

			// The diffuse texture is read from the first mesh part before Common.RemapModel is
			// called; if that effect is not a BasicEffect it stays null, and a model with no
			// meshes throws here.
			BasicEffect basicEffect = xnaModel.Meshes[0].MeshParts[0].Effect as BasicEffect;
			if (basicEffect != null)
			{
				diffuseTexture = basicEffect.Texture;
			}
			Common.RemapModel(xnaModel, isSkinned ? drawEffectSkinned : drawEffectStatic);

			// The box starts inverted so the first mesh sets both corners; each mesh adds the cube
			// around its bounding sphere, whose radius is scaled by modelStruct.scale only, not by
			// any scale in the bone transform.
			bbox.min = new Vector3(float.MaxValue);
			bbox.max = new Vector3(float.MinValue);
			foreach (ModelMesh mesh in xnaModel.Meshes)
			{
				Vector3 center = Vector3.Transform(mesh.BoundingSphere.Center, absoluteBoneTransform[mesh.ParentBone.Index] * modelStructTransform);
				Vector3 radius = new Vector3(mesh.BoundingSphere.Radius * modelStruct.scale);
				bbox.min = Vector3.Min(bbox.min, center - radius);
				bbox.max = Vector3.Max(bbox.max, center + radius);
			}
		}

		public ModelAnimationState getModelAnimationStateInstance()
		{
			// Each instance gets its own copies of the bind-pose matrices, so animating one
			// changes neither the others nor the model.
			ModelAnimationState state = new ModelAnimationState(relativeBoneTransform.Length);
			relativeBoneTransform.CopyTo(state.relativeBoneTransform, 0);
			absoluteBoneTransform.CopyTo(state.absoluteBoneTransform, 0);
			return state;
		}

		public void resetAnimation(ModelAnimationState state, int animation)
		{
			state.currentAnimation = animation;
		}

		// the models hold no key frames: every animation is the bind pose and lasts 0 ms
		public bool animate(ModelAnimationState state, int animation, int ms, bool loop)
		{
			state.currentAnimation = animation;
			state.subsetAnimation.Clear();
			state.subsetAnimationRootBone.Clear();

			// The bind pose is restored on every call, so pose modifications do not build up
			// across frames. Each is multiplied on the left of its bone's matrix, indexes past the
			// bone count are skipped, and bonePoseModificationIndex must be at least as long as
			// bonePoseModification.
			relativeBoneTransform.CopyTo(state.relativeBoneTransform, 0);
			if (state.bonePoseModification != null)
			{
				for (int i = 0; i < state.bonePoseModification.Length; i++)
				{
					if (state.bonePoseModificationIndex[i] < state.relativeBoneTransform.Length)
					{
						state.relativeBoneTransform[state.bonePoseModificationIndex[i]] = state.bonePoseModification[i] * state.relativeBoneTransform[state.bonePoseModificationIndex[i]];
					}
				}
			}
			// Reads the parent's absolute matrix computed earlier in this loop, so it needs each
			// parent to come before its children in Bones.
			for (int i = 0; i < state.relativeBoneTransform.Length; i++)
			{
				ModelBone parent = xnaModel.Bones[i].Parent;
				state.absoluteBoneTransform[i] = parent == null ? state.relativeBoneTransform[i] : state.relativeBoneTransform[i] * state.absoluteBoneTransform[parent.Index];
			}
			return !loop;
		}

		public void GetPositionForBone(ModelAnimationState state, int bone, ref Vector3 position)
		{
			Matrix[] boneTransform = state != null ? state.absoluteBoneTransform : absoluteBoneTransform;
			// A bone index at or past the bone count leaves position unchanged; the result
			// includes offset and scale but no world matrix.
			if (bone < boneTransform.Length)
			{
				position = Vector3.Transform(boneTransform[bone].Translation, modelStructTransform);
			}
		}

		public void draw(ModelAnimationState state, ref Matrix world, MapRes map, Vector3 candyColor, bool shaderUsesTextures)
		{
			Effect effect = isSkinned ? drawEffectSkinned : drawEffectStatic;
			CameraEffectParameters cameraParameters = isSkinned ? drawEffectSkinnedParameterCamera : drawEffectStaticParameterCamera;
			Matrix[] boneTransform = state != null ? state.absoluteBoneTransform : absoluteBoneTransform;

			effect.Parameters["candyColor"].SetValue(candyColor);
			// When shaderUsesTextures is false, the diffuseTexture parameter keeps whatever value
			// was last set on this shared effect.
			if (shaderUsesTextures)
			{
				effect.Parameters["diffuseTexture"].SetValue(diffuseTexture);
			}
			foreach (ModelMesh mesh in xnaModel.Meshes)
			{
				// Each mesh is placed by its bone, then by the model offset and scale, then by
				// world.
				Camera.iCamera.setEffect(cameraParameters, boneTransform[mesh.ParentBone.Index] * modelStructTransform * world);
				mesh.Draw();
			}
		}

		public void draw(ModelAnimationState state, ref Matrix world, ref Vector3 lightmapReferencePosition, ref Vector2 lightmapTexCoord, int shadowmapIndex, MapRes map, Vector3 candyColor, bool shaderUsesTextures)
		{
			draw(state, ref world, map, candyColor, shaderUsesTextures);
		}
	}
}
