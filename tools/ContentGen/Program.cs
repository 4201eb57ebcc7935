// Writes the placeholder content of Avatar Arena Action as MonoGame DesktopGL .xnb files (run through gen.sh).
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

static partial class ContentGen
{
	/// <summary>
	/// Appended to each reader type name so it resolves in the MonoGame assembly.
	/// </summary>
	const string ReaderSuffix = ", MonoGame.Framework, Version=3.8.3.0, Culture=neutral, PublicKeyToken=null";
	static string root;

	static void Main(string[] args)
	{
		// The first argument sets the output folder, else Content under the working directory.
		root = args.Length > 0 ? args[0] : "Content";
		WriteTextures();
		WriteSounds();
		WriteEffects();
		WriteModels();
	}

	// XNB container: "XNB", platform 'd', version 5, flags (HiDef), size, type readers, shared resource count, objects.
	static void Xnb(string asset, string[] readers, int sharedResources, Action<BinaryWriter> body)
	{
		// Built in memory first because the header needs the total size.
		var ms = new MemoryStream();
		var w = new BinaryWriter(ms);
		w.Write7BitEncodedInt(readers.Length);
		foreach (var r in readers)
		{
			w.Write("Microsoft.Xna.Framework.Content." + r + ReaderSuffix);
			w.Write(0);
		}
		// The body then writes the primary object followed by the shared resources.
		w.Write7BitEncodedInt(sharedResources);
		body(w);
		w.Flush();
		string path = Path.Combine(root, asset + ".xnb");
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		using (var f = new BinaryWriter(File.Create(path)))
		{
			f.Write(new byte[] { (byte)'X', (byte)'N', (byte)'B', (byte)'d', 5, 1 });
			// Total file size including the 10 header bytes: the 6 above plus these 4.
			f.Write((int)ms.Length + 10);
			f.Write(ms.ToArray());
		}
	}

	static void Texture(string asset, int width, int height, uint abgr)
	{
		Xnb(asset, new[] { "Texture2DReader" }, 0, w =>
		{
			w.Write7BitEncodedInt(1);
			WriteTexture(w, width, height, abgr);
		});
	}

	static void WriteTexture(BinaryWriter w, int width, int height, uint abgr)
	{
		// Colour format, size, one mip level of 4 bytes per pixel, every pixel the same packed
		// value: 16 by 16 gives 1024 bytes.
		w.Write((int)SurfaceFormat.Color);
		w.Write(width);
		w.Write(height);
		w.Write(1);
		w.Write(width * height * 4);
		for (int i = 0; i < width * height; i++)
			w.Write(abgr);
	}

	// Colours are premultiplied, packed 0xAABBGGRR.
	static void WriteTextures()
	{
		var t = new (string name, int w, int h, uint c)[]
		{
			("hud_weapon", 256, 32, 0xC0A0A0A0), ("hud_ammo", 128, 32, 0xC0A0A0A0), ("hud_status", 64, 32, 0xC0A0A0A0),
			("hud_number", 320, 48, 0xFFFFFFFF), ("hud_cross", 256, 32, 0xFFFFFFFF), ("hud_rifle_cross", 128, 128, 0x40404040),
			("hud_scorebackground", 256, 64, 0x80000000), ("black_transparent", 16, 16, 0x80000000), ("map_icon", 512, 32, 0xFF805030),
			("menu_entry_background", 256, 64, 0xC0704020), ("menu_entry_background_ns", 256, 64, 0xC0403020), ("menu_entry_background_square", 64, 64, 0xC0704020),
			("unknown_gamer", 64, 64, 0xFF808080), ("black_opaque", 16, 16, 0xFF000000), ("map_icon_select", 64, 64, 0x8080C0FF),
			("menu_message_background", 256, 128, 0xE0301808), ("menu_leftstick", 64, 64, 0xFF606060),
			("menu_controller_button_a", 64, 64, 0xFF00C000), ("menu_controller_button_b", 64, 64, 0xFF0000C0),
			("menu_controller_button_x", 64, 64, 0xFFC04000), ("menu_controller_button_y", 64, 64, 0xFF00C0C0),
			("menu_background", 128, 72, 0xFF402010), ("menu_background_2", 128, 72, 0xFF301808), ("blip", 16, 16, 0xFF00FFFF),
			("controls_bg", 128, 64, 0xFF403020), ("controls_fg", 128, 64, 0x40404040), ("menu_items", 256, 16, 0xFF00A0E0),
		};
		foreach (var x in t)
			Texture("interface/" + x.name, x.w, x.h, x.c);
		for (int i = 0; i < 10; i++)
			Texture("Particles/particle" + i, 16, 16, 0xFFFFFFFF);
	}

	// Silent 16-bit mono PCM, 100 ms.
	static void WriteSounds()
	{
		for (int i = 0; i < 32; i++)
			Xnb("Sounds/sound" + i, new[] { "SoundEffectReader" }, 0, w =>
			{
				// 22050 / 10 = 2205 samples, 100 ms.
				const int rate = 22050, samples = rate / 10;
				w.Write7BitEncodedInt(1);
				// 18-byte wave format: PCM tag 1, one channel, the rate, 44100 bytes per second,
				// block align 2, 16 bits, no extra bytes.
				w.Write(18);
				w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
				w.Write((short)2); w.Write((short)16); w.Write((short)0);
				// 4410 bytes of zeros, two per sample.
				w.Write(samples * 2);
				w.Write(new byte[samples * 2]);
				// Loop start, loop length in samples and duration in milliseconds.
				w.Write(0); w.Write(samples); w.Write(100);
			});
	}
}
