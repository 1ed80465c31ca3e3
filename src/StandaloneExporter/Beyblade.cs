/*
 * Drives one spawned spinning projectile. Each frame it picks or drops an enemy target, and each
 * physics step it spins, steers toward that target along an A* path or straight at it, hops, and
 * keeps itself upright. Blades share their target choices through the BeybladeTargetData flag on
 * enemy units, which the scoring uses to spread blades across targets. Contact with an enemy unit
 * deals speed-scaled damage credited to the unit that spawned the blade, and contact with another
 * blade pushes each blade away. Death comes from timeout, falling below the kill height, or chance
 * on contact, and ends in a sink-and-destroy coroutine.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using Pathfinding;
using Unity.Entities;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using UnityEngine.Rendering;

namespace BeybladeRevamped
{
	public sealed class Beyblade : MonoBehaviour
	{

		/// <summary>
		/// Set once by Die; every frame, physics and collision handler returns early once it is
		/// true.
		/// </summary>
		private bool dead = false;

		private Transform myTf;
		private Rigidbody rig;
		private Seeker seeker;
		private Collider col;
		private Unit _dad;
		/// <summary>
		/// Resolved lazily from the root Unit of whatever spawned this projectile, then cached; it
		/// supplies the origin point for target scoring and the attacker for damage.
		/// </summary>
		private Unit Dad
		{
			get
			{
				return _dad ?? (_dad = teamHolder?.spawner?.transform.root.GetComponent<Unit>());
			}
		}
		private Team targetTeam;
		private ParticleSystem part;
		/// <summary>
		/// lastRepath starts at negative infinity so the first Pathfind call requests a path at
		/// once; force scales the spin torque and every push.
		/// </summary>
		private float repathRate = 0.5f, lastRepath = float.NegativeInfinity, force = 3500, lastJump, lastChange;
		private Renderer visualRend;
		private TrailRenderer trailRend;
		private TeamHolder teamHolder;
		private Unit _targetUnit;
		/// <summary>
		/// Setting a new target clears isTargeted on the previous unit and raises it on the new
		/// one, so other blades' scoring can penalise units already being chased; assigning the
		/// same unit again does nothing.
		/// </summary>
		private Unit TargetUnit
		{
			get => _targetUnit;
			set
			{
				if (_targetUnit == value) return;

				if (_targetUnit)
				{
                    _targetUnit.gameObject.GetComponent<BeybladeTargetData>().isTargeted = false;
				}

				_targetUnit = value;

				if (_targetUnit)
				{
					_targetUnit.gameObject.FetchComponent<BeybladeTargetData>().isTargeted = true;
				}
			}
		}

		void Start()
		{
            myTf = transform;
            seeker = GetComponent<Seeker>();
			col = GetComponentInChildren<Collider>();
            part = GetComponentInChildren<ParticleSystem>();
            // ParticleSystem.main returns a struct that writes through to the system, so setting a
            // field on the local copy takes effect; world space keeps emitted sparks from
            // following the spinning body.
            var main = part.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
			teamHolder = GetComponent<TeamHolder>();

			trailRend = GetComponent<TrailRenderer>();

			myTf.rotation = Quaternion.identity;

			rig = GetComponent<Rigidbody>();
			// Mass 200 and drag 1 multiply into every push below, and the angular cap bounds the
			// spin rate.
			rig.mass = 200;
			rig.drag = 1;
			rig.maxAngularVelocity = 21;

			// Red blades chase Blue, and blades of any other team chase Red.
			targetTeam = teamHolder.team == Team.Red ? Team.Blue : Team.Red;
            
			// Child 1 is the model, which Main instantiates after the spark effect at child 0, so
			// that order must hold.
			visualRend = myTf.GetChild(1).GetComponentInChildren<Renderer>();

			var settings = ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance("GAMEPLAY_FLIP_COLORS");
			// A settings value of 1 flips team colours; see SetColors.
			SetColors(settings.currentValue);


			// Hard lifetime: the blade dies 20 seconds after spawning, whatever else happens.
			Invoke("Die", 20);

			StartCoroutine(Grow());
		}

		/// <summary>
		/// Scales the blade and its trail from 2% to full size over 0.35 s; at t = 0.1 s the factor
		/// is 0.1 / 0.35 ≈ 0.29, giving 29% scale and a trail width of 0.043.
		/// </summary>
		IEnumerator Grow()
        {
			// Captures the spawn scale before shrinking, so it serves as the 100% size.
			Vector3 realSize = myTf.localScale;

			float time = 0.35f;

			float t = 0;
			while (true)
            {
				t += Time.deltaTime;
				float value = Mathf.Clamp(t / time, 0.02f, 1f);
				trailRend.widthMultiplier = value * 0.15f;
				myTf.localScale = realSize * value;

				// The last pass has t / time ≥ 1 clamped to exactly 1, restoring the full size
				// before the coroutine ends.
				if (t >= time) yield break;

				yield return null;
			}
        }

		void SetColors(int value)
		{
            Color c;

			// With flipping on, Red blades show blue and all others show red; otherwise Blue shows
			// blue and any other team shows red.
			if(value == 1)
			{
				c = teamHolder.team == Team.Red ? Color.blue : Color.red;
			}
			else
			{
                c = teamHolder.team == Team.Blue ? Color.blue : Color.red;
			}

			// The trail is half transparent, while the model gets the same hue at full opacity
			// because the three-argument Color constructor sets alpha to 1.
			c.a = 0.5f;
			trailRend.startColor = c;
			trailRend.endColor = c;
			trailRend.material.color = c;
			visualRend.material.color = new Color(c.r, c.g, c.b);
		}

		void Update()
		{
			if (dead) return;

			if (rig.position.y < MapSettings.KillHeight)
			{
				Die();
			}
			else
			{
				// Dropping a stale target first lets SeekTarget choose a replacement in the same
				// frame.
				CheckTargetCondition();
				SeekTarget();
			}
		}

		float magnitudeNow;

		void FixedUpdate()
		{
			if (dead) return;

			// Speed is sampled before Move adds forces, and this one value drives jump range, path
			// switching, knockback and damage for the step.
			magnitudeNow = rig.velocity.magnitude;

			Move();

			JumpAtTarget();
		}

		void JumpAtTarget()
		{
			if (TargetUnit == null) return;

			TryJump(TargetUnit.data.mainRig.position, true, true);
		}

		/// <summary>
		/// A hop needs the blade grounded and 0.1 s since the last attempt; lastJump is stamped
		/// before the angle and distance checks, so a rejected attempt also restarts the cooldown.
		/// </summary>
		void TryJump(Vector3 target, bool checkDistance, bool checkAngle)
		{
			if (IsGrounded() == false || Time.time - lastJump < 0.1f)
            {
                return;
            }
			lastJump = Time.time;


			Vector3 velocityNowFlat = rig.velocity;
			velocityNowFlat.y = 0;

			Vector3 inputTarget = target;
			inputTarget.y = myTf.position.y;


			// Jump range is half the current speed: at 10 units/s the flattened target must lie
			// within 5 units.
			float calcMag = magnitudeNow / 2;

			// The allowed heading error is 90 degrees while an A* graph is active and 15 degrees
			// otherwise, measured between the flat velocity and the flat direction to the target.
			var angle = AstarPath.active ? 90 : 15;
			if (checkAngle && Vector3.Angle(velocityNowFlat, inputTarget - myTf.position) > angle) return;

			if (checkDistance && Extensions.SqrDistance(myTf.position, inputTarget) > calcMag * calcMag) return;
			

			// The upward velocity change is proportional to the height difference: a target 2
			// units higher adds 15 units/s, and a lower target gives a downward push.
			rig.AddForce(Vector3.up * ((target.y - myTf.position.y) * 7.5f), ForceMode.VelocityChange);
		}

		/// <summary>
		/// A single cached wait object that every instance's DoDie reuses.
		/// </summary>
		static WaitForSeconds oneSecond = new WaitForSeconds(1);

		bool IsGrounded()
        {
			// Casts from 0.1 above the collider's lowest point down 0.2, so only ground within 0.1
			// below the blade counts; the mask 2 << 8 equals 512, which selects layer 9 alone.
			Vector3 origin = col.bounds.min;
			origin.y += 0.1f;
			return Physics.Raycast(origin, Vector3.down, 0.2f, 2 << 8);
        }

		void SeekTarget()
        {
			// Runs only while there is no target; CheckTargetCondition is what clears one.
			if (TargetUnit) return;

			var enemies = World.Active.GetExistingManager<TeamSystem>().GetTeamUnits(targetTeam);
			if (enemies == null || enemies.Count == 0)
            {
				TargetUnit = null;
				return;
            }

			if(enemies.Count == 1)
            {
				TargetUnit = enemies.FirstOrDefault();
            }
			else
            {
				// The lowest score wins. The score is the squared heading angle plus the squared
				// distance, plus 100 when another blade already targets the unit, plus twice the
				// squared distance from the spawner. Example: 30° off (900), 10 units away (100),
				// untargeted, 5 units from the spawner (50) totals 1050.
				var sorted = enemies.OrderBy(e => 
				{
					float dif = 0;

					var flatTarget = e.data.mainRig.position;
					flatTarget.y = myTf.position.y;

                    var dadPos = Dad.data.mainRig.position;

					try
					{
						var angleDif = Vector3.Angle(rig.velocity, flatTarget - myTf.position);
                        dif += (angleDif * angleDif);
						dif += Extensions.SqrDistance(myTf.position, e.data.mainRig.position);
						dif += (e.GetComponent<BeybladeTargetData>()?.isTargeted ?? false) ? 100 : 0;

						dif += (Extensions.SqrDistance(dadPos, e.data.mainRig.position)) * 2;
					}
					catch
					{
						// Any exception inside the scoring sorts that unit last instead of
						// aborting the whole selection.
						dif = float.MaxValue;
					}

					return dif;
				}).ToArray();

				TargetUnit = sorted.FirstOrDefault();

			}
        }

		void CheckTargetCondition()
        {
			if (TargetUnit == null) return;

			// Two seconds after the last change the target is dropped outright, so a fresh one
			// gets scored; otherwise it is dropped once dead or once it lies 90 degrees or more
			// off the direction of travel.
			if (Time.time - lastChange > 2)
			{
				lastChange = Time.time;
				TargetUnit = null;
			}
			else if (TargetUnit == null || TargetUnit.data.Dead || Vector3.Angle(rig.velocity, TargetUnit.data.mainRig.position - myTf.position) >= 90f)
			{
				lastChange = Time.time;
				TargetUnit = null;
			}
        }

		void Move()
		{
			Pathfind();

			// Spin torque about the blade's own up axis; with a 0.02 s step it is 0.02 × 200 ×
			// 3500 × 2 = 28000.
			rig.AddTorque(myTf.up * Time.fixedDeltaTime * rig.mass * force * 2);
			// Speed is capped at 25 units/s after each spin step.
			rig.velocity = Vector3.ClampMagnitude(rig.velocity, 25);

			// A squared speed of 3 or less means slower than about 1.73 units/s. A stalled blade
			// then hops onto the target if it is within 1 flat unit, or otherwise toward world
			// point (0,1,0), where the hop height depends on how far below y = 1 the blade sits.
			if (rig.velocity.sqrMagnitude <= 3 && TargetUnit != null)
			{
				var flatTarget = TargetUnit.data.mainRig.position;
				flatTarget.y = myTf.position.y;

				if (Extensions.SqrDistance(flatTarget, myTf.position) < 1f)
				{
					TryJump(TargetUnit.data.mainRig.position, false, false);
				}
				else
				{
					TryJump(Vector3.up, false, false);
				}
			}

			TryUpright();
		}

		void TryUpright()
		{
			Quaternion rot = Quaternion.FromToRotation(myTf.up, Vector3.up);
			rot.ToAngleAxis(out var ang, out var axis);

            float baseFactor = 1;

			// Damps all angular velocity, spin included, by an acceleration equal to the current
			// rate.
			rig.AddTorque(-rig.angularVelocity * baseFactor, ForceMode.Acceleration);

			float uprightStrength = 5;

			// Restoring acceleration grows with tilt: 10 degrees off upright gives 50 about the
			// correction axis.
			rig.AddTorque(((axis.normalized) * ang) * uprightStrength, ForceMode.Acceleration);
        }

		void Pathfind()
		{
			if (TargetUnit)
			{
				// Requests a new path at most every 0.5 s, and only when an A* graph is active and
				// the previous search has finished; the result arrives later through
				// OnPathComplete.
				if (AstarPath.active != null && Time.time > lastRepath + repathRate && seeker.IsDone())
				{
					lastRepath = Time.time;
					seeker.StartPath(myTf.position, TargetUnit.data.mainRig.position, OnPathComplete);
				}

				if (path == null)
				{
					NormalPush();
				}
				else
				{
					float calcMag = magnitudeNow / 2;

					var flatTarget = TargetUnit.data.mainRig.position;
					flatTarget.y = myTf.position.y;

					// Near the target, path following gives way to a direct push; at 10 units/s
					// the switch happens within √(25 + 20) ≈ 6.7 units.
					if (Extensions.SqrDistance(flatTarget, myTf.position) <= (calcMag * calcMag) + magnitudeNow*2)
					{
						NormalPush();
						return;
					}

					// Past the last waypoint the path is cleared and no force is applied this
					// step; later steps use NormalPush until a new path arrives.
					if (currentWaypoint >= path.vectorPath.Count)
					{
						path = null;
						return;
					}

					Vector3 direction = (path.vectorPath[currentWaypoint] - myTf.position).normalized;

					Vector3 flat = direction; flat.y = 0;
					// Same push magnitude as NormalPush, but aimed at the current waypoint with
					// the vertical part removed.
					rig.AddForce(flat * Time.fixedDeltaTime * rig.mass * rig.drag * force);


					// Moves on once within 1 unit of the waypoint, measured in 3D.
					if ((myTf.position - path.vectorPath[currentWaypoint]).sqrMagnitude < 1f)
					{
						currentWaypoint++;
					}
				}
			}
		}

		void NormalPush()
		{
            // The y component is zeroed after normalising, so a target far above or below gets a
            // weaker horizontal push.
            var dir = (TargetUnit.data.mainRig.position - myTf.position).normalized;
			dir.y = 0;


			rig.AddForce(dir * Time.fixedDeltaTime * rig.mass * rig.drag * force);
		}

		Path path;
		int currentWaypoint = 0;

		void OnPathComplete(Path p)
		{
			// A failed search leaves the previous path in use.
			if (p.error) return;

			currentWaypoint = 0;
			path = p;
		}

		/// <summary>
		/// Fires every physics step while touching another blade, so the sparks, sound and
		/// knockback repeat during sustained contact.
		/// </summary>
		void OnCollisionStay(Collision col)
		{
			if (dead) return;

			if (col.transform.root.TryGetComponent(out Beyblade b))
			{
				var cp = col.GetContact(0).point;
				if(part) part.transform.position = cp;
				part?.Play();
				ServiceLocator.GetService<SoundPlayer>().PlaySoundEffect("Medieval Hits/Sword", 1, cp, SoundEffectVariations.MaterialType.Metal);

				// Pushes itself away from the contact point by its own current speed; the other
				// blade does the same in its own handler.
				rig.AddForce((myTf.position - cp).normalized * magnitudeNow, ForceMode.VelocityChange);

				// A 10% chance per step of contact to destroy an enemy blade.
				if (b.teamHolder.team != teamHolder.team && UnityEngine.Random.value >= 0.9)
				{
					b.Die();
				}

			}
		}

		void OnCollisionEnter(Collision col)
		{
			if (dead) return;
			if (!col.rigidbody) return;

			if (col.transform.root.TryGetComponent(out Unit u) && u.data.Dead == false)
			{
				//Dont hit allies
				if (u.data.team == teamHolder.team) return;

				// Damage is half the current speed, so 20 units/s deals 10, credited to the
				// spawning unit.
				u.data.healthHandler.TakeDamage(0.5f * magnitudeNow, rig.velocity, Dad, DamageType.Force);
				
				var soundPlayer = ServiceLocator.GetService<SoundPlayer>();
				soundPlayer.PlaySoundEffect("Fantasy Light Hits/Gauntlet", 0.5f, myTf.position);

			    TryJump(u.data.mainRig.position, false, false);

				// Both draws must pass, giving about 0.01 × 0.25 = 0.25% chance per hit that the
				// blade destroys itself.
				if (UnityEngine.Random.value >= 0.99 && UnityEngine.Random.value >= 0.75)
				{
					Die();
				}
			}
		}

		void Die()
		{
			// The guard makes Die run once, even though calls arrive from the 20 s timer, the kill
			// height and both collision handlers.
			if (dead) return;
			dead = true;
			rig.constraints = RigidbodyConstraints.None;
			// An upward velocity change applied slightly ahead of the centre, along the motion,
			// tips the body over.
			rig.AddForceAtPosition(Vector3.up * 10, myTf.position + (rig.velocity.normalized * 0.2f), ForceMode.VelocityChange);
			StartCoroutine(DoDie());
		}

		IEnumerator DoDie()
		{
			// Waits 1 s, then up to 5 more seconds until the squared speed drops to 0.3 or less
			// (about 0.55 units/s).
			yield return oneSecond;

			int attempts = 5;
			while (rig.velocity.sqrMagnitude > 0.3f && attempts > 0)
			{
				attempts--;
				yield return oneSecond;
			}

			// A kinematic body keeps physics from fighting the manual sinking below.
			rig.isKinematic = true;

			for(float t = 0; t < 10; t += Time.deltaTime)
            {
				// Sink speed rises linearly to 2 units/s across the 10 s loop, lowering the blade
				// about 10 units in total before it is destroyed.
				myTf.position += (Vector3.down) * 2 * Mathf.Clamp(t * 0.1f, 0, 1) * Time.deltaTime;
				yield return null;
			}

			Destroy(gameObject);
		}
	}
}
