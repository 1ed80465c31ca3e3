using System.Reflection;
using BeybladeRevamped;
using Landfall.TABS;
using Pathfinding;
using UnityEngine;
using Xunit;

// The stand-in's scene is shared: tests run one at a time and each destroys what it spawned.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BeybladeTests : IDisposable
{
	/// <summary>
	/// First throws if loading did not add a blueprint named Beyblade.
	/// </summary>
	static UnitBlueprint Beyblade => Host.Db.GetUnitBlueprints().First(b => b.Name == "Beyblade");
	readonly List<GameObject> spawned = new();

	/// <summary>
	/// xUnit builds a new instance for each test, but Host.Load returns the cached plugin after the
	/// first call, so the plugin's Awake runs only once.
	/// </summary>
	public BeybladeTests() => Host.Load();
	public void Dispose() => spawned.ForEach(GameObject.Destroy);

	Unit Spawn(Team team, float z, UnitBlueprint blueprint = null)
	{
		// With no blueprint given, the database's first blueprint is used, which is a plain target
		// unit.
		var unit = Host.Spawn(blueprint ?? Host.Db.GetUnitBlueprints().First(), team, new Vector3(0, 0.5f, z));
		spawned.Add(unit.gameObject);
		return unit;
	}

	/// <summary>
	/// Thrown tops are added to spawned too, so Dispose removes them.
	/// </summary>
	List<GameObject> Fire(Unit unit) { var tops = Host.Fire(unit); spawned.AddRange(tops); return tops; }

	// A red Beyblade unit at 0 throws at a blue unit at 12.
	GameObject Top(out Unit enemy) { enemy = Spawn(Team.Blue, 12); return Fire(Spawn(Team.Red, 0, Beyblade))[0]; }

	/// <summary>
	/// Rounds the time to whole frames: at a deltaTime of 0.02, 0.2 s gives 10 frames.
	/// </summary>
	static void Run(float seconds) { for (int i = (int)Math.Round(seconds / Time.deltaTime); i > 0; i--) Engine.Frame(); }
	/// <summary>
	/// The 10000 damage exceeds every stub unit's health, so Dead is set and the unit drops out of
	/// GetTeamUnits.
	/// </summary>
	static void Kill(Unit unit) => unit.data.healthHandler.TakeDamage(10000, default, null, DamageType.Force);
	static bool Targeted(Unit unit) => unit.GetComponent<BeybladeTargetData>()?.isTargeted == true;
	/// <summary>
	/// Reads a non-public instance field of the Beyblade component by name, so renaming that field
	/// breaks these tests at run time and not at compile time.
	/// </summary>
	static T Field<T>(GameObject top, string name) => (T)typeof(Beyblade).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(top.GetComponent<Beyblade>());
	static bool Dead(GameObject top) => Field<bool>(top, "dead");

	[Fact]
	public void LoadingAddsTheBeybladeUnitWithItsLauncher()
	{
		var units = Host.Db.GetFaction(new DatabaseID(-1, 874593522)).Units;
		// The faction's units must stay sorted by cost, then by name, so the Beyblade has to be
		// placed at its cost's position among Squire 100, Knight 650 and King 1500.
		Assert.Equal(units.OrderBy(u => u.GetUnitCost(true)).ThenBy(u => u.Name), units);
		var beyblade = units.Single(u => u.Name == "Beyblade");
		Assert.Same(beyblade, Host.Db.GetUnitBlueprints().Single(u => u.Entity.GUID == beyblade.Entity.GUID));
		var weapon = beyblade.RightWeapon.GetComponentInChildren<RangeWeapon>();
		Assert.Equal(2, weapon.numberOfObjects);
		var top = weapon.ObjectToSpawn;
		Assert.All(new object[] { top.GetComponent<Beyblade>(), top.GetComponent<Seeker>(), top.GetComponent<TeamHolder>(), top.GetComponent<Rigidbody>(),
			top.GetComponent<TrailRenderer>(), top.transform.GetChild(0).GetComponent<ParticleSystem>(), top.transform.GetChild(1).GetComponent<Renderer>() }, Assert.NotNull);
		Engine.Frame();
		// The launcher's template top must stay inert: after a frame its myTf is still null, so
		// the template's Beyblade has not set itself up.
		Assert.Null(Field<Transform>(top, "myTf"));
	}

	[Fact]
	public void TopsHuntTheEnemyRankedFirstCloseOnItAndStopWithNoEnemyLeft()
	{
		// The far enemy is 25 m from the thrower, against 12 m for the near one.
		var far = Spawn(Team.Blue, -25);
		var top = Top(out var near);
		Engine.Frame();
		Assert.True(Targeted(near));
		Assert.False(Targeted(far));
		var distance = (top.transform.position - near.transform.position).magnitude;
		Run(0.2f);
		// In 0.2 s the top must have closed more than 2 m on its target.
		Assert.True((top.transform.position - near.transform.position).magnitude < distance - 2);
		Kill(near);
		Engine.Frame();
		Assert.False(Targeted(near));
		Assert.True(Targeted(far));
		Kill(far);
		Engine.Frame();
		Assert.False(Targeted(far));
		// With every blue unit dead, the unit that threw the top, found through the spawner's
		// root, gets no target, so Fire returns an empty list.
		Assert.Empty(Fire(top.GetComponent<TeamHolder>().spawner.transform.root.GetComponent<Unit>()));
	}

	[Fact]
	public void WithAPathfindingGraphTopsFollowThePathWaypoints()
	{
		// An AstarPath in the scene makes AstarPath.active non-null, which sends tops through the
		// Seeker; the stub path is just start and end.
		spawned.Add(new GameObject().AddComponent<AstarPath>().gameObject);
		var top = Top(out var enemy);
		Run(0.1f);
		Assert.Equal(enemy.transform.position, Field<Pathfinding.Path>(top, "path").vectorPath.Last());
		// Waypoint 1 is the stub path's end point, the enemy's position.
		Assert.Equal(1, Field<int>(top, "currentWaypoint"));
	}

	[Fact]
	public void TopsHitEnemyUnitsForHalfTheirSpeedAndSpareAllies()
	{
		var ally = Spawn(Team.Red, 6);
		var rig = Top(out var enemy).GetComponent<Rigidbody>();
		// The last spawned object is the second top; destroying it leaves one top to hit the
		// enemy.
		GameObject.Destroy(spawned.Last());
		float health = enemy.data.health, speed = 0;
		// Keeps the speed from the frame before the hit, giving up after 100 frames.
		for (int i = 0; i < 100 && enemy.data.health == health; i++) { speed = rig.velocity.magnitude; Engine.Frame(); }
		// A hit removes half the top's speed from the target's health: at 10 m/s, 100 health drops
		// to 95.
		Assert.Equal(health - 0.5f * speed, enemy.data.health, 3);
		Assert.Equal(health, ally.data.health);
	}

	[Fact]
	public void AGroundedTopJumpsAtATargetWithinReachAndAngle()
	{
		var rig = Top(out var enemy).GetComponent<Rigidbody>();
		GameObject.Destroy(spawned.Last());
		Run(0.4f);
		// 0.2 m up, 1.04 m short of the target, 14.6° off it at 2.1 m/s: inside the 15° and the reach of half the speed.
		bool jumped = false;
		for (int i = 0; i < 6; i++, jumped |= rig.velocity.y > 0)
		{
			// Position and velocity are reset on every frame, so each try starts from the same
			// state; any upward velocity counts as a jump.
			rig.transform.position = enemy.transform.position + new Vector3(0, -0.3f, -1.04f);
			rig.velocity = new Vector3(0.529f, 0, 2.032f);
			Engine.Frame();
		}
		Assert.True(jumped);
	}

	/// <summary>
	/// Pins two tops 0.5 m apart on x at z 50, far from all units, with no velocity, for the given
	/// number of frames.
	/// </summary>
	static void Hold(GameObject a, GameObject b, int frames)
	{
		for (; frames > 0; frames--)
		{
			a.transform.position = new Vector3(0, 0.1f, 50);
			b.transform.position = new Vector3(0.5f, 0.1f, 50);
			a.GetComponent<Rigidbody>().velocity = b.GetComponent<Rigidbody>().velocity = default;
			Engine.Frame();
		}
	}

	[Fact]
	public void EnemyTopsInContactClashAndOneBreaksButAlliesNever()
	{
		var units = new[] { Spawn(Team.Red, 0, Beyblade), Spawn(Team.Blue, 20, Beyblade) };
		var (red, blue) = (Fire(units[0]), Fire(units[1]));
		// Killing both throwers leaves the tops with no target, so Hold alone decides where they
		// are.
		Array.ForEach(units, Kill);
		Run(0.4f);
		// Two tops of the same team touching for 150 frames must both survive.
		Hold(blue[0], blue[1], 150);
		Assert.False(Dead(blue[0]) || Dead(blue[1]));
		GameObject.Destroy(blue[1]);
		var sound = new StringWriter();
		// Captures the console, where the stub SoundPlayer writes its line.
		Console.SetOut(sound);
		Hold(red[0], blue[0], 1);
		red[0].GetComponent<Rigidbody>().velocity = blue[0].GetComponent<Rigidbody>().velocity = new Vector3(0, 0, 5);
		Engine.Frame();
		var spark = red[0].GetComponentInChildren<ParticleSystem>();
		Assert.True(spark.isPlaying);
		Assert.Equal((red[0].transform.position + blue[0].transform.position) * 0.5f, spark.transform.position);
		Assert.Matches("sound Medieval Hits/Sword .*Metal", sound.ToString());
		Engine.Frame();
		// The clash must push the tops farther apart than the 0.5 m they were held at.
		Assert.True(blue[0].transform.position.x - red[0].transform.position.x > 0.55f);
		Hold(red[0], blue[0], 150);
		Assert.True(Dead(red[0]) || Dead(blue[0]));
	}

	[Fact]
	public void ANewTopGrowsToFullScaleIn035Seconds()
	{
		var top = Top(out _);
		Engine.Frame();
		// Growth starts near zero, is still under full size after about 0.32 s, and reaches
		// exactly (1, 0.2, 1) on the next frame.
		Assert.True(top.transform.localScale.x < 0.1f);
		Run(0.32f);
		Assert.True(top.transform.localScale.x < 1);
		Engine.Frame();
		Assert.Equal(new Vector3(1, 0.2f, 1), top.transform.localScale);
	}

	[Fact]
	public void TopsTakeTheirTeamsColoursSwappedWhenFlipped()
	{
		// ServiceLocator hands out one shared settings handler, so this setting outlives the test
		// and is reset to 0 at the end.
		var flip = ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance("GAMEPLAY_FLIP_COLORS");
		var units = new[] { Spawn(Team.Red, 0, Beyblade), Spawn(Team.Blue, 20, Beyblade) };
		foreach (var flipped in new[] { 0, 1 })
		{
			flip.currentValue = flipped;
			var tops = units.Select(u => Fire(u)[0]).ToArray();
			Engine.Frame();
			for (int i = 0; i < 2; i++)
			{
				// Unflipped, the red unit's top (index 0) is red; flipped, it is blue and the blue
				// unit's top is red.
				var c = i == flipped ? Color.red : Color.blue;
				Assert.Equal(c, tops[i].transform.GetChild(1).GetComponentInChildren<Renderer>().material.color);
				// The trail uses the same colour at half alpha.
				c.a = 0.5f;
				Assert.Equal(c, tops[i].GetComponent<TrailRenderer>().startColor);
			}
		}
		flip.currentValue = 0;
	}

	[Fact]
	public void ATopDiesAt20SecondsThenSinksAndIsDestroyed()
	{
		var top = Top(out var enemy);
		Kill(enemy);
		// 19.98 s and then 0.04 s more bracket a 20 s lifetime.
		Run(19.98f);
		Assert.False(Dead(top));
		Run(0.04f);
		Assert.True(Dead(top));
		var rig = top.GetComponent<Rigidbody>();
		// Waits up to 500 frames for the rigidbody to turn kinematic, which marks the start of
		// sinking.
		for (int i = 0; i < 500 && !rig.isKinematic; i++) Engine.Frame();
		float y = top.transform.position.y, sinking = Time.time;
		for (int i = 0; i < 1000 && top; i++) Engine.Frame();
		// Sinking lasts about 10 s and takes the top more than 5 m down before it is destroyed.
		Assert.InRange(Time.time - sinking, 9.9f, 10.1f);
		Assert.True(top.transform.position.y < y - 5);
	}

	[Fact]
	public void ATopBelowTheKillHeightDiesAtOnce()
	{
		var top = Top(out _);
		MapSettings.KillHeight = 1;
		Engine.Frame();
		// The kill height is restored before the assert, so a failing assert cannot leave it at 1
		// for later tests.
		MapSettings.KillHeight = -100;
		Assert.True(Dead(top));
	}
}
