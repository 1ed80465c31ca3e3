// Stand-in for the Unity engine: a scene, coroutines, Invoke, and the frame loop Engine.Frame() (0.02 s).
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
	public enum HideFlags { None, HideAndDontSave }
	public enum PrimitiveType { Cylinder }

	public class Object
	{
		internal bool destroyed;
		public string name;
		public HideFlags hideFlags;
		public static implicit operator bool(Object o) => o is not null && !o.destroyed;
		/// <summary>
		/// Destruction takes effect at once here, so the object tests false in the same frame;
		/// Unity defers Destroy until the end of the frame.
		/// </summary>
		public static void Destroy(Object o) { if (o is GameObject g) g.Kill(); else if (o is Component c && c.gameObject.components.Remove(c)) c.destroyed = true; }
		/// <summary>
		/// Only GameObjects can be copied here: any other original fails the cast, whereas Unity
		/// also clones components and assets.
		/// </summary>
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)(Object)((GameObject)(Object)original).Copy(parent);
	}

	public class GameObject : Object
	{
		internal List<Component> components = new();
		bool activeSelf = true;
		public Transform transform { get; }
		public GameObject() { transform = Add(new Transform()); Engine.objects.Add(this); }
		internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		public void SetActive(bool value) => activeSelf = value;
		public T AddComponent<T>() where T : Component, new() { var c = Add(new T()); if (c is MonoBehaviour m && activeInHierarchy) m.Send("Awake"); return c; }
		T Add<T>(T c) where T : Component { c.gameObject = this; components.Add(c); return c; }
		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
		/// <summary>
		/// includeInactive is ignored and inactive children are always searched; Unity skips them
		/// unless it is true.
		/// </summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
			components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
		public static GameObject CreatePrimitive(PrimitiveType type) { var g = new GameObject(); g.AddComponent<Collider>(); g.AddComponent<Renderer>(); return g; }
		internal void Kill()
		{
			destroyed = true;
			Engine.objects.Remove(this);
			transform.SetParent(null);
			foreach (var c in components) c.destroyed = true;
			foreach (var t in transform.children.ToArray()) t.gameObject.Kill();
		}
		internal GameObject Copy(Transform parent)
		{
			var g = new GameObject { name = name, hideFlags = hideFlags, activeSelf = activeSelf };
			var t = g.transform;
			t.pos = transform.pos;
			t.rotation = transform.rotation;
			t.localScale = transform.localScale;
			t.SetParent(parent);
			foreach (var c in components.Skip(1)) g.Add(c.Copy());
			foreach (var child in transform.children) child.gameObject.Copy(t);
			return g;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
		public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
		internal virtual Component Copy() => (Component)MemberwiseClone();
	}

	public class MonoBehaviour : Component
	{
		internal bool started;
		internal override Component Copy() { var m = (MonoBehaviour)base.Copy(); m.started = false; return m; }
		public void StartCoroutine(IEnumerator routine) => Engine.Run(this, routine);
		public void Invoke(string methodName, float time) => StartCoroutine(Call(methodName, time));
		IEnumerator Call(string methodName, float time) { yield return new WaitForSeconds(time); Send(methodName); }
		internal void Send(string message, params object[] args) =>
			GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, args);
	}

	public class Transform : Component
	{
		internal Vector3 pos;
		internal List<Transform> children = new();
		public Transform parent { get; private set; }
		public Quaternion rotation = Quaternion.identity;
		public Vector3 localScale = new(1, 1, 1);
		public Vector3 position { get => pos; set { foreach (var c in children) c.position += value - pos; pos = value; } }
		public Vector3 up => rotation * Vector3.up;
		public Transform root => parent ? parent.root : this;
		public Transform GetChild(int index) => children[index];
		public void SetParent(Transform p) { parent?.children.Remove(this); parent = p; p?.children.Add(this); }
	}

	public class WaitForSeconds { internal float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }

	public static class Time
	{
		public static float time { get; internal set; }
		/// <summary>
		/// Fixed at 0.02 s, with one FixedUpdate per frame in Frame; in Unity deltaTime varies and
		/// FixedUpdate can run zero or several times a frame.
		/// </summary>
		public static float deltaTime => 0.02f;
		public static float fixedDeltaTime => 0.02f;
	}

	public static class Engine
	{
		internal static List<GameObject> objects = new();
		static List<(MonoBehaviour owner, IEnumerator routine)> routines = new();

		internal static List<T> Live<T>() => objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToList();

		public static void Frame()
		{
			Time.time += Time.deltaTime;
			var behaviours = Live<MonoBehaviour>();
			var due = routines.ToArray();
			foreach (var m in behaviours) if (!m.started) { m.started = true; m.Send("Start"); }
			foreach (var m in behaviours) if (m) m.Send("FixedUpdate");
			Physics.Step();
			foreach (var m in behaviours) if (m) m.Send("Update");
			foreach (var r in due) if (!r.owner || !r.routine.MoveNext()) routines.Remove(r);
		}

		internal static void Run(MonoBehaviour owner, IEnumerator routine) { var r = Steps(routine); if (r.MoveNext()) routines.Add((owner, r)); }

		// One step a frame: null waits a frame, a WaitForSeconds waits its seconds.
		static IEnumerator Steps(IEnumerator routine)
		{
			while (routine.MoveNext())
			{
				var end = Time.time + ((routine.Current as WaitForSeconds)?.seconds ?? 0);
				do yield return null; while (Time.time < end);
			}
		}
	}
}
