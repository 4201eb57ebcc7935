/*
 * Turns effect descriptions into MonoGame OpenGL effect assets. WriteEffects describes each effect
 * with the Fx builder. Effect then maps every numeric parameter onto rows of one vec4 array U
 * through #defines and prepends them to each GLSL text. It stores each distinct text once and
 * writes the binary body of constant buffer, shaders, parameters and techniques, then wraps it for
 * Xnb. Texture parameters follow the numeric ones in the parameter table, and sampler bindings
 * depend on that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework.Graphics;

// MGFX (version 10, OpenGL profile 0) holding GLSL: one constant buffer "U" (vec4 array) with every numeric
// parameter, samplers named as their texture parameters, vertex attributes a_<usage><index>.
static partial class ContentGen
{
	class Fx
	{
		/// <summary>
		/// Numeric parameters in declaration order: rows is 4 for a matrix and 1 otherwise, and
		/// init may be null or shorter than rows*cols, in which case Effect fills in the rest.
		/// </summary>
		public List<(string name, int rows, int cols, float[] init)> pars = new List<(string, int, int, float[])>();
		public List<string> textures = new List<string>();
		public List<(string name, string vs, string ps, BlendState b, DepthStencilState d, RasterizerState r)> techs = new List<(string, string, string, BlendState, DepthStencilState, RasterizerState)>();
		public Fx M(params string[] n) { foreach (var x in n) pars.Add((x, 4, 4, null)); return this; }
		/// <summary>
		/// One-row parameter: cols 1 reads as a scalar, 3 as a vec3 and anything else as a full
		/// vec4; V(4, "lightColor", 1, 1, 1, 1) starts white.
		/// </summary>
		public Fx V(int cols, string n, params float[] init) { pars.Add((n, 1, cols, init)); return this; }
		public Fx T(params string[] n) { textures.AddRange(n); return this; }
		public Fx Tech(string name, string vs, string ps, BlendState b, DepthStencilState d, RasterizerState r = null)
		{
			techs.Add((name, vs, ps, b, d, r ?? RasterizerState.CullNone));
			return this;
		}
	}

	/// <summary>
	/// Added first to most effects, so these four matrices take constant rows 0 to 15.
	/// </summary>
	static readonly string[] Camera = { "worldTransform", "viewTransform", "projectionTransform", "worldViewProjTransform" };
	/// <summary>
	/// Destination colour is multiplied by source colour and destination alpha is kept, so a white
	/// source leaves the target unchanged.
	/// </summary>
	static readonly BlendState Multiply = new BlendState { ColorSourceBlend = Blend.Zero, ColorDestinationBlend = Blend.SourceColor, AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.One };
	static readonly DepthStencilState DepthOff = DepthStencilState.None, DepthOn = DepthStencilState.Default, DepthRead = DepthStencilState.DepthRead;

	/// <summary>
	/// Replaces FIXUP in vertex shaders: scales y by posFixup.y, shifts x and y by posFixup.zw
	/// times w, and maps clip z from 0..w to -w..w (z' = 2z - w).
	/// </summary>
	const string Fixup = "gl_Position.y = gl_Position.y * posFixup.y; gl_Position.xy += posFixup.zw * gl_Position.ww; gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;";
	// vertex shaders
	const string VsScreen = "attribute vec4 a_position0; attribute vec2 a_texcoord0; varying vec2 uv;\nvoid main() { uv = a_texcoord0; gl_Position = vec4(a_position0.xyz, 1.0); FIXUP }";
	const string VsColor = "attribute vec4 a_position0; attribute vec4 a_color0; varying vec4 col;\nvoid main() { col = a_color0; gl_Position = vec4(a_position0.xyz, 1.0) * worldViewProjTransform; FIXUP }";
	/// <summary>
	/// DECAL sits after uv is set, so decal code can overwrite uv; Effect strips the placeholder
	/// where nothing replaced it, and dc carries clip z and w for the depth pass.
	/// </summary>
	const string VsMesh = "attribute vec4 a_position0; attribute vec3 a_normal0; attribute vec2 a_texcoord0; attribute vec2 a_texcoord1; attribute vec3 a_texcoord2; attribute vec3 a_texcoord3;\n" +
		"varying vec2 uv; varying vec2 uv2; varying vec3 n; varying vec2 dc;\n" +
		"void main() { vec4 p = vec4(a_position0.xyz, 1.0); uv = a_texcoord0; uv2 = a_texcoord1; n = (vec4(a_normal0, 0.0) * worldTransform).xyz;\n" +
		" gl_Position = p * worldViewProjTransform; dc = gl_Position.zw; DECAL FIXUP }";
	/// <summary>
	/// Projects the world offset from decalPosition onto the axes in texcoords 2 and 3 and divides
	/// by decalSize, so an offset of a quarter of the size gives uv 0.75.
	/// </summary>
	const string Decal = "vec3 d = (p * worldTransform).xyz - decalPosition.xyz; uv = vec2(dot(d, a_texcoord2), dot(d, a_texcoord3)) / decalSize + 0.5;";
	// pixel shaders
	const string PsCopy = "uniform sampler2D diffuseTexture; varying vec2 uv;\nvoid main() { gl_FragColor = texture2D(diffuseTexture, uv); }";
	/// <summary>
	/// Clip z over w, copied into all four channels of the first target.
	/// </summary>
	const string PsDepth = "gl_FragData[0] = vec4(dc.x / dc.y);";

	static void WriteEffects()
	{
		Effect("linefx", new Fx().M(Camera).Tech("T0", VsColor, "varying vec4 col;\nvoid main() { gl_FragColor = col; }", BlendState.Opaque, DepthOn));

		// Targets 0, 1 and 2 get fullbright colour, diffuse colour and the world normal packed
		// from -1..1 into 0..1.
		string mapTdef = "uniform sampler2D diffuseTexture; uniform sampler2D fullbrightTexture; varying vec2 uv; varying vec3 n;\n" +
			"void main() { gl_FragData[0] = texture2D(fullbrightTexture, uv); gl_FragData[1] = texture2D(diffuseTexture, uv); gl_FragData[2] = vec4(normalize(n) * 0.5 + 0.5, 1.0); }";
		// Depth, then lightmap u and v each in a target of its own, which the point light reads
		// back.
		string tdef2 = "varying vec2 uv2; varying vec2 dc;\nvoid main() { " + PsDepth + " gl_FragData[1] = vec4(uv2.x); gl_FragData[2] = vec4(uv2.y); }";
		// The decal multiplies onto what is drawn, with depth off: pixels with uv outside 0..1 are
		// discarded, and the rest blend toward white as c.a * decalOpacity falls, so clear texels
		// leave the target unchanged.
		Effect("mapdiffx", new Fx().M(Camera).V(4, "cameraPosition").V(4, "decalPosition").V(1, "decalSize", 1).V(1, "decalOpacity", 1)
			.V(4, "lightPosition").V(1, "lightRange", 1).V(4, "lightColor", 1, 1, 1, 1).T("decalTexture", "diffuseTexture", "bumpmapTexture", "fullbrightTexture")
			.Tech("TDECAL", VsMesh.Replace("DECAL", Decal),
				"uniform sampler2D decalTexture; varying vec2 uv;\nvoid main() { if (uv.x < 0.0 || uv.y < 0.0 || uv.x > 1.0 || uv.y > 1.0) discard;\n" +
				" vec4 c = texture2D(decalTexture, uv); gl_FragColor = mix(vec4(1.0), c, c.a * decalOpacity); }", Multiply, DepthOff)
			.Tech("TDEF", VsMesh, mapTdef, BlendState.Opaque, DepthOn)
			.Tech("TDEF2", VsMesh, tdef2, BlendState.Opaque, DepthOn));

		// Screen position from gl_FragCoord times halfPixel, world position rebuilt from stored
		// depth through invViewProjTransform; light falls off linearly, e.g. half of lightRange
		// away gives 0.5, times the normal's facing and the lightmap texel; 0.0001 keeps normalize
		// off a zero vector.
		string light = "uniform sampler2D normalTexture; uniform sampler2D depthTexture; uniform sampler2D lightmapTexcoordUTexture; uniform sampler2D lightmapTexcoordVTexture; uniform sampler2D lightmapTexture;\n" +
			"void main() { vec2 s = gl_FragCoord.xy * halfPixel.xy * 2.0;\n" +
			" vec4 w = vec4(s.x * 2.0 - 1.0, 1.0 - s.y * 2.0, texture2D(depthTexture, s).r, 1.0) * invViewProjTransform; vec3 l = lightPosition.xyz - w.xyz / w.w;\n" +
			" vec3 nn = texture2D(normalTexture, s).xyz * 2.0 - 1.0; float a = clamp(1.0 - length(l) / lightRange, 0.0, 1.0) * max(dot(nn, normalize(l + 0.0001)), 0.0);\n" +
			" vec4 m = texture2D(lightmapTexture, vec2(texture2D(lightmapTexcoordUTexture, s).r, texture2D(lightmapTexcoordVTexture, s).r));\n" +
			" gl_FragColor = vec4(lightColor.rgb * m.rgb * a, 1.0); }";
		// Diffuse times gathered light plus fullbright: diffuse 0.5 under light 0.6 with
		// fullbright 0.1 gives 0.4.
		string gather = "uniform sampler2D diffuseTexture; uniform sampler2D fullbrightTexture; uniform sampler2D illuminationTexture; varying vec2 uv;\n" +
			"void main() { gl_FragColor = vec4(texture2D(diffuseTexture, uv).rgb * texture2D(illuminationTexture, uv).rgb + texture2D(fullbrightTexture, uv).rgb, 1.0); }";
		// The point light adds into the target with clockwise faces culled; DOF, MBLUR and FXAA
		// only copy diffuseTexture and share one stored pixel shader.
		Effect("deferredfx", new Fx().M(Camera).V(4, "cameraPosition").M("invViewProjTransform", "prevViewProjTransform").V(4, "halfPixel")
			.V(4, "lightPosition").V(1, "lightRange", 1).V(4, "lightColor", 1, 1, 1, 1)
			.T("diffuseTexture", "fullbrightTexture", "normalTexture", "depthTexture", "lightmapTexcoordUTexture", "lightmapTexcoordVTexture", "lightmapTexture", "illuminationTexture")
			.Tech("TDEFCLEAR", VsScreen, "void main() { gl_FragColor = vec4(0.3, 0.3, 0.3, 1.0); }", BlendState.Opaque, DepthOff)
			.Tech("TDEFPOINTLIGHT", "attribute vec4 a_position0;\nvoid main() { gl_Position = vec4(a_position0.xyz, 1.0) * worldViewProjTransform; FIXUP }", light, BlendState.Additive, DepthOff, RasterizerState.CullClockwise)
			.Tech("TDEFGATHER", VsScreen, gather, BlendState.Opaque, DepthOff)
			.Tech("DOF", VsScreen, PsCopy, BlendState.Opaque, DepthOff)
			.Tech("MBLUR", VsScreen, PsCopy, BlendState.Opaque, DepthOff)
			.Tech("FXAA", VsScreen, PsCopy, BlendState.Opaque, DepthOff));

		string modelVs = "attribute vec4 a_position0; attribute vec3 a_normal0; attribute vec2 a_texcoord0; varying vec2 uv; varying vec3 n; varying vec2 dc;\n" +
			"void main() { uv = a_texcoord0; n = (vec4(a_normal0, 0.0) * worldTransform).xyz; gl_Position = vec4(a_position0.xyz, 1.0) * worldViewProjTransform; dc = gl_Position.zw; FIXUP }";
		// AVPOV treats lightPosition as a direction from the origin; texture mixed half with
		// candyColor is scaled by 0.5 plus half the lit term, so faces turned away stay at half
		// brightness. The TDEF passes fill the map's targets with black fullbright and zero
		// lightmap coordinates.
		Effect("modelfx", new Fx().M(Camera).V(4, "cameraPosition").V(4, "lightPosition").V(4, "lightColor", 1, 1, 1, 1).V(3, "candyColor", 1, 1, 1).T("diffuseTexture")
			.Tech("AVPOV", modelVs, "uniform sampler2D diffuseTexture; varying vec2 uv; varying vec3 n;\n" +
				"void main() { float d = max(dot(normalize(n), normalize(lightPosition.xyz + 0.0001)), 0.0);\n" +
				" gl_FragColor = vec4(mix(texture2D(diffuseTexture, uv).rgb, candyColor, 0.5) * (0.5 + 0.5 * d * lightColor.rgb), 1.0); }", BlendState.Opaque, DepthOn)
			.Tech("TDEF", modelVs, "uniform sampler2D diffuseTexture; varying vec2 uv; varying vec3 n;\n" +
				"void main() { gl_FragData[0] = vec4(0.0, 0.0, 0.0, 1.0); gl_FragData[1] = vec4(mix(texture2D(diffuseTexture, uv).rgb, candyColor, 0.5), 1.0); gl_FragData[2] = vec4(normalize(n) * 0.5 + 0.5, 1.0); }", BlendState.Opaque, DepthOn)
			.Tech("TDEF2", modelVs, "varying vec2 dc;\nvoid main() { " + PsDepth + " gl_FragData[1] = vec4(0.0); gl_FragData[2] = vec4(0.0); }", BlendState.Opaque, DepthOn));

		string quadPs = "uniform sampler2D diffuseTexture; varying vec2 uv;\nvoid main() { gl_FragColor = texture2D(diffuseTexture, uv); }";
		// Identical techniques: their vertex shaders differ only in the name line Effect adds, and
		// they share one pixel shader.
		Effect("quadfx", new Fx().T("diffuseTexture").Tech("T0", VsScreen, quadPs, BlendState.AlphaBlend, DepthOff).Tech("T1", VsScreen, quadPs, BlendState.AlphaBlend, DepthOff));

		// one quad per particle (instanced): a_texcoord0 is the corner, position and colour (0xAARRGGBB) come per particle
		Effect("particlefx", new Fx().M(Camera).V(4, "cameraPosition").V(1, "pointSize", 1).T("diffuseTexture")
			.Tech("T0", "attribute vec2 a_texcoord0; attribute vec4 a_position0; attribute vec4 a_color0; varying vec2 uv; varying vec4 col;\n" +
				"void main() { uv = a_texcoord0; col = a_color0.zyxw; vec4 p = vec4(a_position0.xyz, 1.0) * worldTransform * viewTransform;\n" +
				" p.xy += (a_texcoord0 - 0.5) * vec2(1.0, -1.0) * pointSize; gl_Position = p * projectionTransform; FIXUP }",
				"uniform sampler2D diffuseTexture; varying vec2 uv; varying vec4 col;\nvoid main() { gl_FragColor = texture2D(diffuseTexture, uv) * col; }", BlendState.NonPremultiplied, DepthRead));
		}

	/// <summary>
	/// Rows are assigned in parameter order, so cbParams offsets, the defines and the parameter
	/// table all agree.
	/// </summary>
	static void Effect(string name, Fx fx)
	{
		// parameters: numeric ones first (constant buffer rows), then textures
		var prelude = new StringBuilder();
		var cbParams = new List<(int index, int offset)>();
		int row = 0;
		for (int i = 0; i < fx.pars.Count; i++)
		{
			var p = fx.pars[i];
			// In mapdiffx the camera takes rows 0 to 15, cameraPosition 16, decalPosition 17,
			// decalSize becomes U[18].x, up to lightColor at 22: 23 rows, 368 bytes.
			string expr = p.rows == 4 ? $"mat4(U[{row}], U[{row + 1}], U[{row + 2}], U[{row + 3}])" : p.cols == 1 ? $"U[{row}].x" : p.cols == 3 ? $"U[{row}].xyz" : $"U[{row}]";
			prelude.Append($"#define {p.name} {expr}\n");
			cbParams.Add((i, row * 16));
			row += p.rows;
		}
		// Inserted once the size is known; at least 1, so quadfx, with no numeric parameters,
		// still declares a valid array.
		prelude.Insert(0, $"uniform vec4 U[{Math.Max(row, 1)}];\n");
		var shaders = new List<(bool vertex, string code)>();
		// MonoGame keeps a vertex shader's attribute locations from its last linked program: one vertex shader per technique
		int Shader(bool vertex, string code, string tech)
		{
			// The effect and technique name line makes every vertex shader text unique to its
			// technique; pixel shaders get no such line.
			code = prelude + (vertex ? "// " + name + "." + tech + "\nuniform vec4 posFixup;\n" : "") + code.Replace("FIXUP", Fixup).Replace("DECAL", "");
			// Identical texts share one index, which passes refer to.
			int at = shaders.IndexOf((vertex, code));
			if (at < 0) { shaders.Add((vertex, code)); at = shaders.Count - 1; }
			return at;
		}
		var passes = fx.techs.Select(t => (t, vs: Shader(true, t.vs, t.name), ps: Shader(false, t.ps, t.name))).ToList();

		var ms = new MemoryStream();
		var w = new BinaryWriter(ms);
		w.Write(1);
		w.Write("U");
		w.Write((short)(Math.Max(row, 1) * 16));
		w.Write(cbParams.Count);
		foreach (var c in cbParams) { w.Write(c.index); w.Write((ushort)c.offset); }

		w.Write(shaders.Count);
		foreach (var (vertex, code) in shaders)
		{
			w.Write(vertex);
			var bytes = Encoding.ASCII.GetBytes(code);
			w.Write(bytes.Length);
			w.Write(bytes);
			// Sampler slots follow declaration order within each shader's own text.
			var samplers = Regex.Matches(code, @"uniform sampler2D (\w+);").Select(m => m.Groups[1].Value).ToList();
			w.Write((byte)samplers.Count);
			for (int s = 0; s < samplers.Count; s++)
			{
				w.Write((byte)0); w.Write((byte)s); w.Write((byte)s); w.Write(false);
				w.Write(samplers[s]);
				// Texture parameters sit after all numeric ones: normalTexture in deferredfx is
				// texture 2 after 11 numeric parameters, so parameter 13.
				w.Write((byte)(fx.pars.Count + fx.textures.IndexOf(samplers[s])));
			}
			w.Write((byte)1); w.Write((byte)0);
			// Only a single-digit index matches, as in a_texcoord3; other prefixes than position,
			// normal and color count as texture coordinates.
			var attributes = Regex.Matches(code, @"attribute \w+ a_([a-z]+)(\d);").ToList();
			w.Write((byte)attributes.Count);
			foreach (Match a in attributes)
			{
				w.Write("a_" + a.Groups[1].Value + a.Groups[2].Value);
				var usage = a.Groups[1].Value switch { "position" => VertexElementUsage.Position, "normal" => VertexElementUsage.Normal, "color" => VertexElementUsage.Color, _ => VertexElementUsage.TextureCoordinate };
				w.Write((byte)usage); w.Write(byte.Parse(a.Groups[2].Value)); w.Write((short)0);
			}
		}

		w.Write(fx.pars.Count + fx.textures.Count);
		foreach (var p in fx.pars)
		{
			w.Write((byte)(p.rows == 4 ? EffectParameterClass.Matrix : p.cols == 1 ? EffectParameterClass.Scalar : EffectParameterClass.Vector));
			w.Write((byte)EffectParameterType.Single);
			w.Write(p.name); w.Write(""); w.Write(0);
			w.Write((byte)p.rows); w.Write((byte)p.cols);
			w.Write(0); w.Write(0);
			// Missing defaults are 0, except at flat matrix indices 0, 5, 10 and 15, which give an
			// identity matrix.
			for (int j = 0; j < p.rows * p.cols; j++)
				w.Write(p.init != null && j < p.init.Length ? p.init[j] : p.rows == 4 && j % 5 == 0 ? 1f : 0f);
		}
		foreach (var t in fx.textures)
		{
			w.Write((byte)EffectParameterClass.Object); w.Write((byte)EffectParameterType.Texture2D);
			w.Write(t); w.Write(""); w.Write(0);
			w.Write((byte)0); w.Write((byte)0); w.Write(0); w.Write(0);
		}

		// Each technique has one pass P0 and writes all three render states.
		w.Write(passes.Count);
		foreach (var (t, vs, ps) in passes)
		{
			w.Write(t.name); w.Write(0);
			w.Write(1);
			w.Write("P0"); w.Write(0);
			w.Write(vs); w.Write(ps);
			w.Write(true);
			var b = t.b;
			w.Write((byte)b.AlphaBlendFunction); w.Write((byte)b.AlphaDestinationBlend); w.Write((byte)b.AlphaSourceBlend);
			w.Write(b.BlendFactor.R); w.Write(b.BlendFactor.G); w.Write(b.BlendFactor.B); w.Write(b.BlendFactor.A);
			w.Write((byte)b.ColorBlendFunction); w.Write((byte)b.ColorDestinationBlend); w.Write((byte)b.ColorSourceBlend);
			w.Write((byte)b.ColorWriteChannels); w.Write((byte)b.ColorWriteChannels1); w.Write((byte)b.ColorWriteChannels2); w.Write((byte)b.ColorWriteChannels3);
			w.Write(b.MultiSampleMask);
			w.Write(true);
			var d = t.d;
			w.Write((byte)d.CounterClockwiseStencilDepthBufferFail); w.Write((byte)d.CounterClockwiseStencilFail); w.Write((byte)d.CounterClockwiseStencilFunction); w.Write((byte)d.CounterClockwiseStencilPass);
			w.Write(d.DepthBufferEnable); w.Write((byte)d.DepthBufferFunction); w.Write(d.DepthBufferWriteEnable); w.Write(d.ReferenceStencil);
			w.Write((byte)d.StencilDepthBufferFail); w.Write(d.StencilEnable); w.Write((byte)d.StencilFail); w.Write((byte)d.StencilFunction);
			w.Write(d.StencilMask); w.Write((byte)d.StencilPass); w.Write(d.StencilWriteMask); w.Write(d.TwoSidedStencilMode);
			w.Write(true);
			var r = t.r;
			w.Write((byte)r.CullMode); w.Write(r.DepthBias); w.Write((byte)r.FillMode); w.Write(r.MultiSampleAntiAlias); w.Write(r.ScissorTestEnable); w.Write(r.SlopeScaleDepthBias);
		}
		w.Write(0x5846474D);
		w.Flush();
		var body = ms.ToArray();

		// The 7-bit 1 selects the first reader, EffectReader, for the root object.
		Xnb("Effects/" + name, new[] { "EffectReader" }, 0, x =>
		{
			x.Write7BitEncodedInt(1);
			// Body plus 10 header bytes: magic 4, version 1, profile 1, hash 4.
			x.Write(body.Length + 10);
			x.Write(0x5846474D); x.Write((byte)10); x.Write((byte)0);
			// 32-bit FNV-1a hash of the body.
			x.Write((int)body.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u));
			x.Write(body);
		});
	}
}
