using System;

namespace SelroBex
{
	public class Material
	{
		private Texture[] texture;

		public static Material load(ref Reader loader)
		{
			Material material = new Material();
			material.texture = new Texture[loader.readInt()];
			for (int i = 0; i < material.texture.Length; i++)
			{
				material.texture[i] = Texture.load(ref loader, true, i);
			}
			return material;
		}

		// slot 0 diffuse, 1 fullbright, 3 bumpmap; a missing slot falls back to the diffuse texture
		public Texture getTexture(int slot)
		{
			if (slot < texture.Length)
			{
				return texture[slot];
			}
			return texture[0];
		}
	}
}
