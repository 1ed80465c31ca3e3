// Stand-in for Unity maths and physics: force, drag, gravity, the ground y = 0, overlap contacts; no rotation.

namespace UnityEngine
{
	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
		public static Vector3 up => new(0, 1, 0);
		public static Vector3 down => new(0, -1, 0);
		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => a + -b;
		public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
		public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
		public static Vector3 operator *(float d, Vector3 a) => a * d;
		public float sqrMagnitude => Dot(this, this);
		public float magnitude => (float)Math.Sqrt(sqrMagnitude);
		public Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : default;
		internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		public static float Angle(Vector3 a, Vector3 b)
		{
			var d = a.magnitude * b.magnitude;
			return d < 1e-5f ? 0 : (float)(Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1, 1)) * 180 / Math.PI);
		}
		public static Vector3 ClampMagnitude(Vector3 v, float maxLength) => v.sqrMagnitude > maxLength * maxLength ? v.normalized * maxLength : v;
		public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
		public static Quaternion identity => new(0, 0, 0, 1);
		public static Quaternion FromToRotation(Vector3 from, Vector3 to)
		{
			var axis = Vector3.Cross(from, to).normalized;
			var half = Vector3.Angle(from, to) * Math.PI / 360;
			axis *= (float)Math.Sin(half);
			return new(axis.x, axis.y, axis.z, (float)Math.Cos(half));
		}
		public void ToAngleAxis(out float angle, out Vector3 axis)
		{
			angle = (float)(Math.Acos(Mathf.Clamp(w, -1, 1)) * 360 / Math.PI);
			axis = new Vector3(x, y, z).normalized;
		}
		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			var u = new Vector3(q.x, q.y, q.z);
			var t = 2 * Vector3.Cross(u, v);
			return v + q.w * t + Vector3.Cross(u, t);
		}
	}

	public struct Vector2 { public float x, y; public Vector2(float x, float y) => (this.x, this.y) = (x, y); }

	public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height); }

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
		public static Color red => new(1, 0, 0);
		public static Color blue => new(0, 0, 1);
		public override string ToString() => $"RGBA({r:F1}, {g:F1}, {b:F1}, {a:F1})";
	}

	public static class Mathf { public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value; }

	public static class Random { static readonly System.Random random = new(); public static float value => (float)random.NextDouble(); }

	public enum ForceMode { Force, Acceleration, VelocityChange }
	public enum RigidbodyConstraints { None }
	public enum RigidbodyInterpolation { None, Interpolate }

	public struct Bounds
	{
		public Vector3 center, size;
		public Vector3 min => center - size * 0.5f;
		internal Vector3 max => center + size * 0.5f;
		internal bool Intersects(Bounds b) => min.x < b.max.x && b.min.x < max.x && min.y < b.max.y && b.min.y < max.y && min.z < b.max.z && b.min.z < max.z;
	}

	/// <summary>
	/// Bounds come from the transform's position and scale alone, not from a mesh as in Unity.
	/// </summary>
	public class Collider : Component { public Bounds bounds => new() { center = transform.position, size = transform.localScale }; }
	public class MeshCollider : Collider { public bool convex; }

	public class Rigidbody : Component
	{
		public float mass = 1, drag, maxAngularVelocity = 7;
		public Vector3 velocity, angularVelocity;
		public bool isKinematic;
		public RigidbodyInterpolation interpolation;
		public RigidbodyConstraints constraints;
		Vector3 dv, dw;
		public Vector3 position => transform.position;
		Vector3 Change(Vector3 f, ForceMode mode) => mode == ForceMode.Force ? f * (Time.fixedDeltaTime / mass) : mode == ForceMode.Acceleration ? f * Time.fixedDeltaTime : f;
		public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => dv += Change(force, mode);
		public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => dw += Change(torque, mode);
		public void AddForceAtPosition(Vector3 force, Vector3 at, ForceMode mode) { AddForce(force, mode); AddTorque(Vector3.Cross(at - position, force), mode); }

		internal void Step(float dt)
		{
			if (!isKinematic)
			{
				velocity = (velocity + dv + Vector3.down * (9.81f * dt)) * Math.Max(0, 1 - drag * dt);
				angularVelocity = Vector3.ClampMagnitude(angularVelocity + dw, maxAngularVelocity);
				var p = position + velocity * dt;
				var ground = GetComponentInChildren<Collider>()?.bounds.size.y * 0.5f ?? 0;
				// Instead of colliding with ground geometry, a body is held with its centre at
				// half its collider height and its downward velocity dropped.
				if (p.y < ground) { p.y = ground; velocity.y = Math.Max(0, velocity.y); }
				transform.position = p;
			}
			dv = dw = default;
		}
	}

	public struct ContactPoint { public Vector3 point; }

	public class Collision
	{
		public Transform transform;
		public Rigidbody rigidbody;
		internal ContactPoint contact;
		public ContactPoint GetContact(int index) => contact;
	}

	public static class Physics
	{
		static HashSet<(Rigidbody, Rigidbody)> touching = new();

		// The ground, on every layer.
		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
			direction.y < 0 && origin.y >= 0 && origin.y <= -direction.y * maxDistance;

		internal static void Step()
		{
			var bodies = Engine.Live<Rigidbody>();
			foreach (var b in bodies) b.Step(Time.fixedDeltaTime);
			var colliders = bodies.Select(b => b.GetComponentInChildren<Collider>()).ToArray();
			var now = new HashSet<(Rigidbody, Rigidbody)>();
			for (int i = 0; i < bodies.Count; i++)
				for (int j = i + 1; j < bodies.Count; j++)
				{
					Collider a = colliders[i], b = colliders[j];
					// Overlap only sends messages: bodies are not pushed apart or bounced, unlike
					// Unity's solver.
					if (!a || !b || !a.bounds.Intersects(b.bounds)) continue;
					var pair = (bodies[i], bodies[j]);
					now.Add(pair);
					var message = touching.Contains(pair) ? "OnCollisionStay" : "OnCollisionEnter";
					var contact = new ContactPoint { point = (a.transform.position + b.transform.position) * 0.5f };
					Hit(bodies[i], bodies[j], message, contact);
					Hit(bodies[j], bodies[i], message, contact);
				}
			// A pair that stops overlapping is just dropped from the set; no OnCollisionExit is
			// sent, which Unity would send.
			touching = now;
		}

		static void Hit(Rigidbody body, Rigidbody other, string message, ContactPoint contact)
		{
			var collision = new Collision { transform = other.transform, rigidbody = other, contact = contact };
			foreach (var m in body.gameObject.components.OfType<MonoBehaviour>().ToArray()) if (m) m.Send(message, collision);
		}
	}
}
