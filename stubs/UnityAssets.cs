// Stand-in for Unity renderers, particles, textures and asset bundles: nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
	public enum RenderQueue { Transparent = 3000 }
	public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
	/// <summary>
	/// Any name gives a new shader; Unity returns null for a shader it cannot find.
	/// </summary>
	public class Shader : Object { public static Shader Find(string name) => new() { name = name }; }

	public class Material : Object
	{
		public Shader shader;
		public Color color = new(1, 1, 1);
		public int renderQueue;
		public Material(Shader shader) => this.shader = shader;
		public void SetOverrideTag(string tag, string value) { }
		public void SetInt(string name, int value) { }
		public void EnableKeyword(string keyword) { }
		public void DisableKeyword(string keyword) { }
		internal Material Copy() => (Material)MemberwiseClone();
	}

	public class Renderer : Component
	{
		public Material material = new(Shader.Find("Standard"));
		public Material[] materials => new[] { material };
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
		public bool receiveShadows = true;
		internal override Component Copy() { var r = (Renderer)base.Copy(); r.material = material?.Copy(); return r; }
	}

	public class AnimationCurve { public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(); }

	public class TrailRenderer : Renderer
	{
		public float widthMultiplier = 1, time = 5;
		public Color startColor, endColor;
		public AnimationCurve widthCurve;
		public bool emitting = true;
	}

	public enum ParticleSystemSimulationSpace { Local, World }

	public class ParticleSystem : Component
	{
		public bool isPlaying;
		ParticleSystemSimulationSpace space;
		public MainModule main => new() { system = this };
		public void Play() => isPlaying = true;
		public struct MainModule
		{
			internal ParticleSystem system;
			public ParticleSystemSimulationSpace simulationSpace { get => system.space; set => system.space = value; }
		}
	}

	public class AssetBundle : Object
	{
		public static AssetBundle LoadFromStream(Stream stream) { (stream ?? throw new ArgumentNullException(nameof(stream))).CopyTo(Stream.Null); return new(); }
		/// <summary>
		/// The bundle's contents are ignored: every name yields a new GameObject with a Renderer,
		/// and null for any other T.
		/// </summary>
		public T LoadAsset<T>(string name) where T : Object { var model = new GameObject { name = name }; model.AddComponent<Renderer>(); return model as T; }
		public void Unload(bool unloadAllLoadedObjects) { }
	}

	public class Texture2D : Object { public int width, height; public Texture2D(int width, int height) => (this.width, this.height) = (width, height); }

	public static class ImageConversion
	{
		// Accepts a PNG; the pixels are not decoded and the texture keeps its size.
		public static bool LoadImage(this Texture2D tex, byte[] data) => data.Length > 24 && data[1] == 'P';
	}

	public class Sprite : Object { public Texture2D texture; public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture }; }
}
