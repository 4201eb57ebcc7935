/*
 * Loads a texture whose asset name is stored in the Reader as an int length followed by that many
 * ASCII bytes, through the static contentManager, which must be set first.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace SelroBex
{
	public class Texture
	{
		public static ContentManager contentManager;

		public Texture2D texture2D;

		public static Texture load(ref Reader loader, bool mipmaps, int slot)
		{
			byte[] name = new byte[loader.readInt()];
			loader.readByteArray(name, name.Length);

			Texture texture = new Texture();
			texture.texture2D = contentManager.Load<Texture2D>(Encoding.ASCII.GetString(name));
			return texture;
		}
	}
}
