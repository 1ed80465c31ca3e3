/*
 * Loads the plugin through Host and prints the units of faction 874593522 and the Beyblade
 * blueprint's launcher settings. It then spawns a red Beyblade against a blue Beyblade and two
 * blue units of that faction, and each Beyblade fires once. It runs up to 2000 frames of 0.02 s
 * and logs when each top turns kinematic or is destroyed, plus the tops and unit health every 50
 * frames.
 */
using BeybladeRevamped;
using Landfall.TABS;
using UnityEngine;

Host.Load();
var faction = Host.Db.GetFaction(new DatabaseID(-1, 874593522));
foreach (var u in faction.Units) Console.WriteLine($"Faction 874593522: {u.Name} {u.GetUnitCost(true)}");
// The faction's Beyblade entry is matched to a full blueprint by entity GUID; First throws if no
// name or GUID matches.
var guid = faction.Units.First(u => u.Name == "Beyblade").Entity.GUID;
var beyblade = Host.Db.GetUnitBlueprints().First(u => u.Entity.GUID == guid);
var w = beyblade.RightWeapon.GetComponentInChildren<RangeWeapon>();
Console.WriteLine($"Beyblade: health {beyblade.health}, cost {beyblade.GetUnitCost(true)}; launcher throws {w.numberOfObjects}, " +
	$"range {w.maxRange}, cooldown {w.internalCooldown}, sound {w.SoundRef}");

// A battle: a red Beyblade unit against a blue one and two blue footmen.
Unit Spawn(UnitBlueprint b, Team team, float x, float z) => Host.Spawn(b, team, new Vector3(x, 0.5f, z));
Unit[] units = { Spawn(beyblade, Team.Red, 0, 0), Spawn(beyblade, Team.Blue, 0, 30), Spawn(faction.Units[0], Team.Blue, -8, 15), Spawn(faction.Units[1], Team.Blue, 10, 20) };
var tops = Host.Fire(units[0]).Concat(Host.Fire(units[1])).ToArray();
bool[] sinking = new bool[tops.Length], gone = new bool[tops.Length];
for (int frame = 1; frame <= 2000; frame++)
{
	Engine.Frame();
	for (int i = 0; i < tops.Length; i++)
	{
		if (frame == 1) Console.WriteLine($"top {i} ({tops[i].GetComponent<TeamHolder>().team}) thrown, trail {tops[i].GetComponent<TrailRenderer>().startColor}");
		// The assignment inside the test sets the flag and logs only on the first frame the top is
		// kinematic; the flag is never cleared.
		if (!sinking[i] && (sinking[i] = tops[i].GetComponent<Rigidbody>().isKinematic)) Console.WriteLine($"[{Time.time:F2}s] top {i} starts to sink");
		if (!gone[i] && (gone[i] = !tops[i])) Console.WriteLine($"[{Time.time:F2}s] top {i} destroyed");
	}
	if (frame % 50 != 0) continue;
	Console.WriteLine($"[{Time.time:F0}s] " + string.Join("; ", tops.Where(t => t).Select(t =>
		$"top {Array.IndexOf(tops, t)} at {t.transform.position} speed {t.GetComponent<Rigidbody>().velocity.magnitude:F1}")));
	Console.WriteLine("      " + string.Join("; ", units.Select(u =>
		$"{u.data.team} {u.gameObject.name} {u.data.health:F0} hp{(u.GetComponent<BeybladeTargetData>()?.isTargeted == true ? " (targeted)" : "")}")));
}
Console.WriteLine($"{gone.Count(g => g)} of {tops.Length} tops destroyed");
