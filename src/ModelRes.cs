/*
 * Loads model0 to model27 from Content, all except index 1, into a table that is read by id.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SelroBex
{
	public class ModelRes
	{
		public static ModelRes iModelRes;

		private const int NUM_MODELS = 28;
		private Model[] model = new Model[NUM_MODELS];

		public ModelRes(ContentManager content)
		{
			for (int i = 0; i < NUM_MODELS; i++)
			{
				// Slot 1 is never loaded, so getModel(1) returns null.
				if (i == 1)
				{
					continue;
				}
				ModelStruct_t modelStruct = new ModelStruct_t();
				modelStruct.modelId = i;
				modelStruct.animated = (i >= 16 && i <= 21) || i == 26;	// first person hands, player models
				modelStruct.offset = Vector3.Zero;
				modelStruct.scale = 1.0f;
				if (i == 26)
				{	// root bone drives the avatar root
					modelStruct.avatarBoneMapping = new int[] { 0 };
				}
				model[i] = new Model(content.Load<Microsoft.Xna.Framework.Graphics.Model>("Models/model" + i), modelStruct);
			}
		}

		public Model getModel(int id)
		{
			// There is no range check, so ids outside 0 to 27 throw.
			return model[id];
		}
	}
}
