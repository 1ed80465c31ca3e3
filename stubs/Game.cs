// Stand-in for Totally Accurate Battle Simulator: its database and base content, units, settings, sound.
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using UnityEngine;

namespace DM
{
	public class ContentDatabase
	{
		static readonly ContentDatabase instance = new();
		public static ContentDatabase Instance() => instance;
		public LandfallContentDatabase LandfallContentDatabase { get; } = new();
	}

	public class LandfallContentDatabase
	{
		Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new();
		Dictionary<DatabaseID, object> content = new();

		public LandfallContentDatabase()
		{
			GameObject Part<T>(int id) where T : Component, new()
			{
				var g = new GameObject();
				new GameObject().AddComponent<T>().transform.SetParent(g.transform);
				content[new(-1, id)] = g;
				return g;
			}
			UnitBlueprint Unit(string name, uint cost, float health)
			{
				var b = new UnitBlueprint { forceCost = cost, health = health, Entity = { Name = name, GUID = new(-1, m_unitBlueprints.Count + 1) } };
				return m_unitBlueprints[b.Entity.GUID] = b;
			}
			Part<RangeWeapon>(1244415925);
			Part<RangeWeapon>(356780410).GetComponentInChildren<RangeWeapon>().SoundRef = "Renaissance Attacks/Musket";
			Part<Collider>(491512277);
			Part<ParticleSystem>(2087946668);
			content[new(-1, 2119110528)] = new GameObject();
			foreach (var id in new[] { 1446101527, 1651764136, 584508917, 8935612, 1728295739, 2071358647, 842150626, 1864924221 })
				Part<Renderer>(id);
			content[new(-1, 342725519)] = new VoiceBundle();
			content[new(-1, 874593522)] = new Faction { Units = new[] { Unit("Squire", 100, 100), Unit("Knight", 650, 500), Unit("King", 1500, 1500) } };
		}

		T Get<T>(DatabaseID id) => (T)content[id];
		public GameObject GetCombatMove(DatabaseID id) => Get<GameObject>(id);
		public GameObject GetWeapon(DatabaseID id) => Get<GameObject>(id);
		public GameObject GetCharacterProp(DatabaseID id) => Get<GameObject>(id);
		public VoiceBundle GetVoiceBundle(DatabaseID id) => Get<VoiceBundle>(id);
		public Faction GetFaction(DatabaseID id) => Get<Faction>(id);
		public IEnumerable<UnitBlueprint> GetUnitBlueprints() => m_unitBlueprints.Values;
	}
}

namespace Landfall.TABS
{
	public record struct DatabaseID(int modID, int ID);

	public class DatabaseEntity { public string Name; public DatabaseID GUID; public Sprite Icon; public void SetSpriteIcon(Sprite icon) => Icon = icon; }

	public class Faction { public UnitBlueprint[] Units; }
	public class VoiceBundle { }
	public class PropItemData { public int[] m_colors; public bool[] m_isTeamColor; }

	public class UnitBlueprint
	{
		public DatabaseEntity Entity = new();
		public VoiceBundle voiceBundle;
		public GameObject RightWeapon, LeftWeapon;
		public uint forceCost;
		public float health;
		public PropItemData RightWeaponData;
		public PropItemData[] m_propData;
		public GameObject[] objectsToSpawnAsChildren, m_props;
		public List<IMovementComponent> MovementComponents = new();
		public UnitBlueprint() { }
		public UnitBlueprint(UnitBlueprint original)
		{
			foreach (var f in GetType().GetFields()) f.SetValue(this, f.GetValue(original));
			Entity = new() { Name = original.Name, GUID = new(-1, Guid.NewGuid().GetHashCode()) };
		}
		public string Name => Entity.Name;
		public void Validate() { }
		public int GetUnitCost(bool includeProps = true) => (int)forceCost;
	}

	public enum Team { Red, Blue }
	public enum DamageType { Force }
	public static class MapSettings { public static float KillHeight = -100; }

	public class Unit : MonoBehaviour { public DataHandler data; }

	public class DataHandler
	{
		public Team team;
		public Rigidbody mainRig;
		public float health;
		public bool Dead;
		public HealthHandler healthHandler;
		public DataHandler() => healthHandler = new() { data = this };
	}

	public class HealthHandler
	{
		internal DataHandler data;
		public void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType type) => data.Dead |= (data.health -= damage) <= 0;
	}
}

namespace Landfall.TABS.AI.Systems
{
	public class TeamSystem
	{
		public List<Unit> GetTeamUnits(Team team) => Engine.Live<Unit>().Where(u => u.data.team == team && !u.data.Dead).ToList();
	}
}

namespace Landfall.TABS.AI.Components.Modifiers
{
	public interface IMovementComponent { }
	public struct KeepRangedDistance : IMovementComponent { }
}

static class One<T> where T : new() { public static readonly T Instance = new(); }

public static class ServiceLocator { public static T GetService<T>() where T : new() => One<T>.Instance; }

public class GlobalSettingsHandler
{
	readonly Dictionary<string, SettingsInstance> settings = new();
	public SettingsInstance GetSettingsInstance(string key) => settings.TryGetValue(key, out var s) ? s : settings[key] = new();
}

public class SettingsInstance { public int currentValue; }

public class SoundEffectVariations { public enum MaterialType { Default, Metal } }

public class SoundPlayer
{
	/// <summary>
	/// The stub only writes a console line with the time, reference, volume, position and material,
	/// where the game plays the sound; the clash test checks a hit sound by reading this line.
	/// </summary>
	public void PlaySoundEffect(string soundRef, float volume, Vector3 position, SoundEffectVariations.MaterialType material = SoundEffectVariations.MaterialType.Default) =>
		Console.WriteLine($"[{Time.time:F2}s] sound {soundRef} volume {volume} at {position} ({material})");
}

public class TeamHolder : MonoBehaviour { public Team team; public GameObject spawner; }

public class RangeWeapon : MonoBehaviour
{
	public GameObject ObjectToSpawn;
	public float maxRange, delayPerSpawn, internalCooldown, shootRecoil;
	public int numberOfObjects = 1, maxProjectilesPerFrane;
	public string SoundRef;
}

public class Projectile : MonoBehaviour { }
public class Level : MonoBehaviour { public bool ignoreTeam; }

public static class GameObjectExtensions { public static T FetchComponent<T>(this GameObject go) where T : Component, new() => go.GetComponent<T>() ?? go.AddComponent<T>(); }
