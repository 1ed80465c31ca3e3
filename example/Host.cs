// The host's part, as BepInEx and the game do it; the example and the tests both go through it.
using System.Reflection;
using BepInEx;
using BeybladeRevamped;
using DM;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

public static class Host
{
	static Main plugin;

	public static LandfallContentDatabase Db => ContentDatabase.Instance().LandfallContentDatabase;

	// BepInEx: read the plugin's attribute, add the plugin to a new GameObject (that runs its Awake).
	public static Main Load()
	{
		if (plugin) return plugin;
		var info = typeof(Main).GetCustomAttribute<BepInPlugin>();
		Console.WriteLine($"Loading [{info.Name} {info.Version}]");
		return plugin = new GameObject().AddComponent<Main>();
	}

	// The game: a unit with its data, rigidbody and health from the blueprint, its right weapon under it.
	public static Unit Spawn(UnitBlueprint blueprint, Team team, Vector3 position)
	{
		var g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
		g.name = blueprint.Name;
		var unit = g.AddComponent<Unit>();
		unit.data = new DataHandler { team = team, health = blueprint.health, mainRig = g.AddComponent<Rigidbody>() };
		if (blueprint.RightWeapon) GameObject.Instantiate(blueprint.RightWeapon, g.transform);
		g.transform.position = position;
		return unit;
	}

	// The game's RangeWeapon: throw numberOfObjects copies of ObjectToSpawn from the weapon at the nearest enemy in range.
	public static List<GameObject> Fire(Unit unit)
	{
		var weapon = unit.GetComponentInChildren<RangeWeapon>();
		var from = weapon.transform.position;
		var target = World.Active.GetExistingManager<TeamSystem>().GetTeamUnits(unit.data.team == Team.Red ? Team.Blue : Team.Red)
			.Where(u => (u.transform.position - from).magnitude <= weapon.maxRange).OrderBy(u => (u.transform.position - from).sqrMagnitude).FirstOrDefault();
		var thrown = new List<GameObject>();
		if (!target) return thrown;
		var dir = (target.transform.position - from).normalized;
		for (int i = 0; i < weapon.numberOfObjects; i++)
		{
			var top = GameObject.Instantiate(weapon.ObjectToSpawn, null);
			top.transform.position = from + new Vector3(-dir.z, 0, dir.x) * ((i - (weapon.numberOfObjects - 1) * 0.5f) * 1.5f);
			top.GetComponent<Rigidbody>().velocity = dir * 10;
			var holder = top.GetComponent<TeamHolder>();
			holder.team = unit.data.team;
			holder.spawner = weapon.gameObject;
			thrown.Add(top);
		}
		return thrown;
	}
}
