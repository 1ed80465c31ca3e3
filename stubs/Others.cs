// Stand-ins for BepInEx, Unity.Entities and A* Pathfinding (a straight path; no graph).
using UnityEngine;

namespace BepInEx
{
	public class BepInPlugin(string GUID, string Name, string Version) : Attribute { public string Name { get; } = Name; public string Version { get; } = Version; }

	public abstract class BaseUnityPlugin : MonoBehaviour { }
}

namespace Unity.Entities
{
	public class World
	{
		public static World Active { get; } = new();
		public T GetExistingManager<T>() where T : new() => One<T>.Instance;
	}
}

namespace Pathfinding
{
	public delegate void OnPathDelegate(Path p);

	public class Path { public bool error; public List<Vector3> vectorPath = new(); }

	public class Seeker : MonoBehaviour
	{
		public Path StartPath(Vector3 start, Vector3 end, OnPathDelegate callback)
		{
			var p = new Path { vectorPath = { start, end } };
			callback?.Invoke(p);
			return p;
		}
		public bool IsDone() => true;
	}
}

// Set while a pathfinding graph is in the scene.
public class AstarPath : MonoBehaviour { public static AstarPath active => Engine.Live<AstarPath>().FirstOrDefault(); }
