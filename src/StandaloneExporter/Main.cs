/*
 * Plugin entry point. On Awake it builds a spinning-projectile template and a new unit that fires
 * it, then registers the unit with the game's content database. The model comes from an asset
 * bundle and the icon from a PNG, both embedded in the assembly. The template and the cloned
 * launcher sit under an inactive hidden object, so they serve only as spawn sources. The unit
 * blueprint is copied from an existing one and given the launcher, props and stats, then inserted
 * into a faction roster and, by reflection, into the database's private blueprint dictionary.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using DM;
using HarmonyLib;
using Landfall.TABS;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Landfall.TABS.AI.Components.Modifiers;
using Pathfinding;

namespace BeybladeRevamped
{

	[BepInPlugin("me.jdoe.beybladeRevamped", "BeybladeRevamped", "2.0.0")]
	public sealed class Main : BaseUnityPlugin
	{
		/// <summary>
		/// These constants repeat the values in the BepInPlugin attribute; the GUID also names the
		/// Harmony instance.
		/// </summary>
		public const string modGUID = "me.jdoe.beybladeRevamped";
		public const string modName = "BeybladeRevamped";
		public const string modVersion = "2.0.0";

		public readonly Harmony harmony = new Harmony(modGUID);

		public static string modPrefix { get; } = $"[{modName}]";

		public static GameObject BeybladeVisual;

		/// <summary>
		/// Copies the stream in 16 KB chunks until Read returns 0, collecting every byte, because
		/// Texture2D.LoadImage takes a byte array.
		/// </summary>
		static byte[] ReadFully(Stream input)
		{
			byte[] buffer = new byte[16 * 1024];
			using (MemoryStream ms = new MemoryStream())
			{
				int read;
				while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
				{
					ms.Write(buffer, 0, read);
				}
				return ms.ToArray();
			}
		}

		void Awake()
		{
			using(Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BeybladeRevamped.jdoe-beyblade"))
            {
				var bundle = AssetBundle.LoadFromStream(s);
				BeybladeVisual = bundle.LoadAsset<GameObject>("beyblade");
				// Unload(false) frees the bundle but keeps the already loaded model that
				// BeybladeVisual references.
				bundle.Unload(false);
            }

			// LoadImage replaces the 128 × 128 size with the PNG's own dimensions.
			Texture2D iconTex = new Texture2D(128, 128);
			using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BeybladeRevamped.beyblade.png"))
			{
				iconTex.LoadImage(ReadFully(s));
			}

			var db = ContentDatabase.Instance().LandfallContentDatabase;
			GameObject folder = new GameObject() { hideFlags = HideFlags.HideAndDontSave };
			folder.transform.SetParent(transform);

			// The inactive parent stops the template and the cloned weapon from running Start, so
			// Beyblade logic starts only on spawned copies.
			folder.SetActive(false);


			//Init Spawning Scripts

			var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
			go.transform.SetParent(folder.transform);
			go.transform.localScale = new Vector3(1, 0.2f, 1);

			go.AddComponent<Beyblade>();
			go.AddComponent<Projectile>();
			go.AddComponent<Seeker>();
			go.AddComponent<Level>().ignoreTeam = true;

			// Removes the primitive's own collider and renderer; the convex MeshCollider takes
			// over collision and the instantiated model does the drawing.
			GameObject.Destroy(go.GetComponent<Collider>());
			GameObject.Destroy(go.GetComponent<Renderer>());

            MeshCollider mc = go.AddComponent<MeshCollider>();
			// A mesh collider on a non-kinematic rigid body must be convex.
			mc.convex = true;

			go.AddComponent<TeamHolder>();
			var rig = go.AddComponent<Rigidbody>();

			rig.interpolation = RigidbodyInterpolation.Interpolate;

			var combat = db.GetCombatMove(new DatabaseID(-1, 2087946668));

            // The spark effect is instantiated first so it becomes child 0, which leaves the model
            // at child 1, where Beyblade.Start looks for it.
            var spark = UnityEngine.Object.Instantiate(combat.GetComponentInChildren<ParticleSystem>().gameObject, go.transform);

			var visual = UnityEngine.Object.Instantiate(BeybladeVisual, go.transform);
			var shader = Shader.Find("Standard");
			foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
			{
				// Switches every material of the model to the Standard shader; null materials are
				// skipped.
				r.materials?.Do(m => { if (m) m.shader = shader; });
			}
			visual.transform.position = go.transform.position + (Vector3.up * 0.1f);
			visual.transform.localScale = new Vector3(30f, 30, 100);

			var line = go.AddComponent<TrailRenderer>();

            line.material = new Material(Shader.Find("Standard"));

			// built-in render pipeline.
			{
				// These settings put the Standard shader into alpha-blended transparent mode,
				// which the half-transparent trail colour from SetColors needs.
				line.material.SetOverrideTag("RenderType", "Transparent");
				line.material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
				line.material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
				line.material.SetInt("_ZWrite", 0);
				line.material.DisableKeyword("_ALPHATEST_ON");
				line.material.EnableKeyword("_ALPHABLEND_ON");
				line.material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
				line.material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
				line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				line.receiveShadows = false;
			}

			line.time = 0.5f;
            
			// Width tapers from 1 at the head to 0 at the tail; Beyblade.Grow scales it through
			// widthMultiplier.
			line.widthCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);

            line.emitting = true;

			// Hides the whole template hierarchy from saving and from the hierarchy view.
			go.SetHideFlagsChildren();

			//Init Unit Data

            var blueprint = new UnitBlueprint(db.GetUnitBlueprints().First());

			blueprint.voiceBundle = db.GetVoiceBundle(new DatabaseID(-1, 342725519));

			blueprint.Validate();

			var launcher = db.GetWeapon(new DatabaseID(-1, 1244415925));
			var rifle = db.GetWeapon(new DatabaseID(-1, 356780410));

			launcher = UnityEngine.Object.Instantiate(launcher, folder.transform);
			launcher.SetHideFlagsChildren();

			var rangeWeapon = launcher.GetComponentInChildren<RangeWeapon>();
			// The launcher fires this template: two blades 0.25 s apart, at most one per frame,
			// within 40 units, then a 10 s cooldown.
			rangeWeapon.ObjectToSpawn = go;
			rangeWeapon.maxRange = 40f;
			rangeWeapon.numberOfObjects = 2;
			rangeWeapon.delayPerSpawn = 0.25f;
			rangeWeapon.internalCooldown = 10;
			rangeWeapon.maxProjectilesPerFrane = 1;
			rangeWeapon.shootRecoil = 17.5f;
			// The firing sound is borrowed from another weapon's RangeWeapon.
			rangeWeapon.SoundRef = rifle.GetComponentInChildren<RangeWeapon>().SoundRef;

			blueprint.Entity.Name = "Beyblade";
			blueprint.Entity.SetSpriteIcon(Sprite.Create(iconTex, new Rect(0, 0, iconTex.width, iconTex.height), new Vector2(0.5f, 0.5f)));
			blueprint.RightWeapon = launcher;
			blueprint.forceCost = 1200;
			blueprint.health = 120;
			blueprint.LeftWeapon = db.GetWeapon(new DatabaseID(-1, 491512277));
			blueprint.RightWeaponData = new PropItemData()
			{
				m_colors = new int[] { 1, -1, 0, -1 },
				m_isTeamColor = new bool[] { true, false, true, false }
			};
			blueprint.objectsToSpawnAsChildren = new GameObject[] { db.GetCombatMove(new DatabaseID(-1, 2119110528)) };
			blueprint.m_propData = Array.Empty<PropItemData>();
			blueprint.MovementComponents = new List<IMovementComponent>()
			{
				new KeepRangedDistance
				{

				}
			};
		    // The props pair by index with the m_propData entries below, and each entry's colour
		    // and team-colour arrays have the same length.
		    blueprint.m_props = new GameObject[]
			{
				db.GetCharacterProp(new DatabaseID(-1, 1446101527)), 
				db.GetCharacterProp(new DatabaseID(-1, 1651764136)), 
				db.GetCharacterProp(new DatabaseID(-1, 584508917)), 
				db.GetCharacterProp(new DatabaseID(-1, 8935612)), 
				db.GetCharacterProp(new DatabaseID(-1, 1728295739)), 
				db.GetCharacterProp(new DatabaseID(-1, 2071358647)), 
				db.GetCharacterProp(new DatabaseID(-1, 842150626)), 
				db.GetCharacterProp(new DatabaseID(-1, 1864924221))
			};

			blueprint.m_propData = new PropItemData[]
			{
				new PropItemData
				{
					m_colors = new int[] { 8, 2 },
					m_isTeamColor = new bool[] { false, true }
				},
				new PropItemData
				{
					m_colors = new int[] { 42 },
					m_isTeamColor = new bool[] { false }
				},
				new PropItemData
				{
					m_colors = new int[] { 12 },
					m_isTeamColor = new bool[] { false }
				},
				new PropItemData
				{
					m_colors = new int[] { 0 },
					m_isTeamColor = new bool[] { true }
				},
				new PropItemData
				{
					m_colors = new int[] { 45 },
					m_isTeamColor = new bool[] { false }
				},
				new PropItemData
				{
					m_colors = new int[] { 47, 47 },
					m_isTeamColor = new bool[] { false, false }
				},
				new PropItemData
				{
					m_colors = new int[] { -1, -1 },
					m_isTeamColor = new bool[] { false, false }
				},
				new PropItemData
				{
					m_colors = new int[] { 5, 1 },
					m_isTeamColor = new bool[] { true, true }
				}
			};
			
			// The new unit goes into this faction's roster, which is re-sorted by cost and then
			// name. Its blueprint is also added by GUID to the database's private m_unitBlueprints
			// dictionary so lookups find it. Dictionary.Add throws if that GUID is already
			// present.
			var faction = db.GetFaction(new DatabaseID(-1, 874593522));
			faction.Units = faction.Units.AddToArray(blueprint).OrderBy(u => u.GetUnitCost(true)).ThenBy(u => u.Name).ToArray();
			(db.GetType().GetField("m_unitBlueprints", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(db) as Dictionary<DatabaseID, UnitBlueprint>).Add(blueprint.Entity.GUID, blueprint);
		}
	}
}
