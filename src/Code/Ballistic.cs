/*
 * Runs a mounted weapon's firing cycle, from the recharge timer and the ammo check to spawning
 * projectiles, moving them, testing them for hits and passing damage to whatever they strike. Fire
 * decides between one immediate shot and a BurstFireTask that is queued for salvos and beams. Each
 * frame, Update advances recharge, then every projectile, then every task. After that it removes
 * whatever those updates queued in the two deletion lists, so no list changes while it is being
 * walked. Hits go through Projectile.Collide, which damages a unit part or anim defs and climbs
 * parent transforms until something takes damage. Trail materials, the gradient and the laser
 * material pool are static and shared by every weapon.
 */
using UnityEngine;
using System.Collections.Generic;

public class Weapon {
	/// <summary>
	/// Filled on the first gauss shot with the material taken from the trail prefab, then handed to
	/// every later gauss trail.
	/// </summary>
	public static Material material_gaussTrail;
	public static Material material_ppcTrail;

	/// <summary>
	/// One fired shell or one beam. It holds the spawned transform and the weapon that owns it, and
	/// it is moved by Update.
	/// </summary>
	public class Projectile {
		/// <summary>
		/// Template pair: index 0 is the beam and index 1 is the spark. Built once, on first read
		/// of defaultLaserMaterials.
		/// </summary>
		public static Material[] _defaultlaserMaterials = null;
		/// <summary>
		/// Pool of per-beam material pairs. A finished beam returns its pair here, and
		/// DefaultLaserMaterials_InstantCopy hands pairs out again from the front.
		/// </summary>
		private static LinkedList<Material[]> _cachedLaserMaterials = null;
		/// <summary>
		/// Per-beam pair, stays null for shells and for beams drawn with the fallback cube.
		/// </summary>
		public Material[] myLaserMaterials = null;
		private MeshRenderer _laserBeamMesh;
		/// <summary>
		/// Property IDs are resolved once so that per-frame SetFloat and SetColor calls skip the
		/// string lookup.
		/// </summary>
		public static int shaderParameter_LaserThickness = Shader.PropertyToID("_Thickness");
		public static int shaderParameter_LaserExtinction = Shader.PropertyToID("_Extinct");
		public static int shaderParameter_LaserColor = Shader.PropertyToID("_TintColor");

		/// <summary>
		/// The first read needs Main.reader.world.manifestTextures to be loaded. The spark material
		/// is cloned from the beam material so both share one shader before each gets its own
		/// texture.
		/// </summary>
		public static Material[] defaultLaserMaterials {
			get {
				if (_defaultlaserMaterials == null) {
					_defaultlaserMaterials = new Material[2];
					_defaultlaserMaterials [0] = new Material (Shader.Find ("UnMech3/Effects/Lasers"));
					_defaultlaserMaterials [1] = GameObject.Instantiate (_defaultlaserMaterials [0]);
					_defaultlaserMaterials [0].name = "Beam";
					_defaultlaserMaterials [1].name = "Spark";

					_defaultlaserMaterials [0].SetFloat (shaderParameter_LaserThickness, 1f);
					_defaultlaserMaterials [0].SetFloat (shaderParameter_LaserExtinction, 1f);
					_defaultlaserMaterials [1].SetFloat (shaderParameter_LaserThickness, 1f);
					_defaultlaserMaterials [1].SetFloat (shaderParameter_LaserExtinction, 1f);

					_defaultlaserMaterials [0].SetTexture ("_MainTex", ZTexture.GetTexture (Main.reader.world.manifestTextures, "BEAMRED"));
					_defaultlaserMaterials [1].SetTexture ("_MainTex", ZTexture.GetTexture (Main.reader.world.manifestTextures, "laser_impact_red"));
				}
				return _defaultlaserMaterials;
			}
		}

		public static LinkedList<Material[]> cachedLaserMaterials {
			get {
				if (_cachedLaserMaterials == null) {
					_cachedLaserMaterials = new LinkedList<Material[]> ();
				}
				return _cachedLaserMaterials;
			}
		}

		/// <summary>
		/// Takes a pooled pair first. Otherwise it clones the templates, so per-beam colour and
		/// flicker changes never touch the templates. Only indices 0 and 1 are filled.
		/// </summary>
		public static Material[] DefaultLaserMaterials_InstantCopy () {
			Material[] returns = null;
			if (cachedLaserMaterials.Count > 0) {
				returns = cachedLaserMaterials.First.Value;
				cachedLaserMaterials.RemoveFirst ();
				return returns;
			}

			returns = new Material[defaultLaserMaterials.Length];
			returns[0] = GameObject.Instantiate (defaultLaserMaterials [0]);
			returns[1] = GameObject.Instantiate (defaultLaserMaterials [1]);

			return returns;
		}

		public MeshRenderer laserBeamMesh {
			get {
				return _laserBeamMesh;
			}
			set {
				_laserBeamMesh = value;
			}
		}

		public Weapon owner;

		/// <summary>
		/// Forwards to the weapon, so owner must be set before this is read.
		/// </summary>
		public Mech mechOwner {
			get {
				return owner.mechOwner;
			}
		}

		public Transform bullet;
		public Transform trackedTarget;
		public float turnSuspendTime;
		/// <summary>
		/// Only z is used. Shells travel along local -z because their models face backwards; see
		/// the 180-degree turns after each LookAt.
		/// </summary>
		private Vector3 speed;
		/// <summary>
		/// Distance flown so far, compared against def.range.
		/// </summary>
		float traveled;

		/// <summary>
		/// Beams redo their whole geometry and damage every frame. Shells accelerate, home, step
		/// forward and raycast.
		/// </summary>
		public void Update () {
			if (owner.def.beam != null) {
				//a beam cannot 'fly; it will hit it's target immediately, if possible
				//pursuit/tracking is engaged by subsequent updates that gradually
				//burn damage into whatever the beam hits.
				if (mechOwner != null && bullet != null) {
					// The aim point is clamped to within 90 degrees of the gun's firing direction
					// before the beam is traced toward it.
					Vector3 pursueTgt = mechOwner.aimPoint.position;

					//restrain the LookAt to maximum degree of allowed turn
					pursueTgt = owner.ClampFinalPoint (pursueTgt, 90f);
					RaycastHit rch;
					// The ray reaches one unit past the aim point so that a surface lying exactly
					// there still registers. Damage is scaled by deltaTime, so def.damage acts as
					// damage per second. At 60 fps, damage 10 deals about 0.167 per frame.
					bool didRCH = Physics.Raycast (owner.firePoint.gun.position, (pursueTgt-owner.firePoint.gun.position).normalized, out rch, (pursueTgt-owner.firePoint.gun.position).magnitude + 1f, Main.layer_WeaponCollidees);
					if (didRCH) {
						pursueTgt = rch.point;
						Collide (rch.collider.gameObject, owner.def.damage * Time.deltaTime, owner.impactForce, rch.point, mechOwner);
					}

					// The beam is re-anchored to the gun every frame, aimed, turned 180 degrees to
					// match the mesh's backward axis, and stretched on z to the hit or aim
					// distance. A point 40 units away gives a z scale of 40.
					bullet.position = owner.firePoint.gun.position;
					bullet.rotation = owner.firePoint.gun.rotation;
					bullet.LookAt (pursueTgt);
					bullet.Rotate (0f, 180f, 0f, Space.Self);
					bullet.localScale = new Vector3(1f, 1f, Vector3.Distance (bullet.position, pursueTgt));

					// Random extinction each frame makes the beam flicker, in the range 0.5 to 1
					// for the beam and 0.75 to 1.5 for the spark. The blueprint colour is applied
					// again every frame.
					if (myLaserMaterials != null) {
						myLaserMaterials [0].SetFloat (shaderParameter_LaserExtinction, UnityEngine.Random.Range (.5f, 1f));
						myLaserMaterials [0].SetColor (shaderParameter_LaserColor, owner.crit.blueprint.laserColor);
						myLaserMaterials [1].SetFloat (shaderParameter_LaserExtinction, UnityEngine.Random.Range (.75f, 1.5f));
						myLaserMaterials [1].SetColor (shaderParameter_LaserColor, owner.crit.blueprint.laserColor);
					}
				}


			} else {
				// Speed ramps toward velocity by acceleration per second. With velocity 100 and
				// acceleration 50, a shell starts at rest and reaches 50 after one second. Zero
				// acceleration jumps straight to full speed.
				if (owner.acceleration != 0f) {
					speed.z = Mathf.MoveTowards (speed.z, owner.velocity, Time.deltaTime * owner.acceleration);
				} else {
					speed.z = owner.velocity;
				}

				// Homing runs only with a target, and yaw and pitch are turned separately, each
				// capped at its own rate.
				if (trackedTarget != null) {
					if (owner.def.turn_rate > 0f) {
						Quaternion originOrigVectorDir = bullet.rotation;
						// The target is moved into the bullet's local space, its height is
						// dropped, and it is set one unit out and converted back to world space,
						// leaving only the horizontal bearing. RotateTowards then caps the turn at
						// turn_rate*30 degrees per second, so a turn_rate of 2 gives 60 degrees
						// per second.
						Vector3 tgt = bullet.InverseTransformPoint (trackedTarget.position);
						tgt.y = 0f;
						tgt = bullet.TransformPoint(tgt.normalized);
						bullet.LookAt (tgt, bullet.up);
						bullet.Rotate (0f, 180f, 0f, Space.Self);
						bullet.rotation = Quaternion.RotateTowards (originOrigVectorDir, bullet.rotation, owner.def.turn_rate*30f*Time.deltaTime);
					}

					if (owner.def.pitch_rate > 0f) {
						Quaternion originOrigVectorDir = bullet.rotation;
						// Dropping x keeps only the vertical bearing. A -180 turn about y gives
						// the same orientation as the +180 used for yaw.
						Vector3 tgt = bullet.InverseTransformPoint (trackedTarget.position);
						tgt.x = 0f;
						tgt = bullet.TransformPoint (tgt.normalized);
						bullet.LookAt (tgt, bullet.up);
						bullet.Rotate (0f, -180f, 0f, Space.Self);
						bullet.rotation = Quaternion.RotateTowards (originOrigVectorDir, bullet.rotation, owner.def.pitch_rate*30f*Time.deltaTime);
					}
				}
				// Counted every frame, including the frame of a hit.
				traveled += speed.magnitude * Time.deltaTime;

				// Local-space step for this frame; negative z because of the backward model axis.
				Vector3 heading = -speed * Time.deltaTime;
				bool deleteOnThisFrame = false;
				if (mechOwner != null) {
					RaycastHit rch;
					// Casts along the flight direction for this frame's step plus one unit. A
					// shell whose weapon has no mech owner skips this and ends only by range.
					bool didRCH = Physics.Raycast (bullet.position, -bullet.forward, out rch, heading.magnitude + 1f, Main.layer_WeaponCollidees);
					Debug.DrawRay (bullet.position, -bullet.forward * heading.magnitude, Color.red);
					if (didRCH) {
						//check to see if it's hitting on layer 10 (unit colliders) and not one's own
						bool skip = false;
						GameObject hit = rch.collider.gameObject;
						// Layer 10 holds unit collider parts. A hit on the firing mech's own parts
						// is ignored, and the shell keeps moving.
						if (hit.layer == 10) {
							UnitColliderPart colp = hit.GetComponent<UnitColliderPart> ();
							if (colp != null && colp.mechOwner == mechOwner) {
								skip = true;
							}
						}

						if (skip == false) {
							deleteOnThisFrame = true;
							// The shell snaps to the impact point and is not translated this
							// frame.
							bullet.transform.position = rch.point;

							// A loaded ammo blueprint's customFloat1 replaces def.damage. Shells
							// deal their full damage per hit, unlike the per-second beam.
							float damage = owner.def.damage;
							if (owner.ammoDef != null) {
								damage = owner.ammoDef.blueprint.customFloat1;
							}

							Collide (rch.collider.gameObject, damage, owner.impactForce, rch.point, mechOwner);
						}
					}
				}
				if (deleteOnThisFrame == false) {
					bullet.Translate (heading, Space.Self);
				}

				// Only queued here. Weapon.Update removes and destroys the shell after every
				// projectile has been updated.
				if (traveled >= owner.def.range || deleteOnThisFrame) {
					owner.projectileDeletionPool.AddLast (this);
				}
			}
		}

		/// <summary>
		/// Hits from networked mechs are not applied locally. A unit part takes damage at the point
		/// in its own space. Otherwise every anim instance on the object with a weapon activation
		/// is worn down. MoveTowards clamps at zero, so health 5 hit for 8 becomes 0, and the
		/// health &gt; 0 guard fires Initial events only once. If no reference node was damaged,
		/// the call repeats on the nearest ancestor that has reference nodes, and it stops when
		/// RecAnimUp returns null.
		/// </summary>
		public static void Collide (GameObject otherObject, float damage, float knockback, Vector3 collisionPoint, Mech owner) {
			if (otherObject != null) {
				bool doCol = true;
				if (owner != null && owner.controlMode == Mech.ControlMode.Networked) {
					doCol = false;
				}
				if (doCol) {
					UnitColliderPart unitColChild = otherObject.GetComponent<UnitColliderPart> ();
					if (unitColChild != null && unitColChild.mechOwner != null) {
						//transform the collision point to the object space of the collider object
						Vector3 orientedLocalCol = unitColChild.transform.InverseTransformPoint (collisionPoint);
						unitColChild.Damage (damage, knockback, unitColChild.part, orientedLocalCol, true);
					} else {
						ZAnimDefInstance[] animObjs = otherObject.GetComponents<ZAnimDefInstance> ();
						if (animObjs != null) {
							foreach (ZAnimDefInstance defInst in animObjs) {
								if (defInst.def != null) {
									switch (defInst.def.activation) {
									case AnimDef.AnimActivation.WeaponOrCollideHit:
									case AnimDef.AnimActivation.WeaponHit:
										if (defInst.def.health > 0f) {
											defInst.def.health = Mathf.MoveTowards (defInst.def.health, 0f, damage);
											if (defInst.def.health <= 0f) {
												//dealt enough damage to break
												defInst.def.CallAllEventsOfType (AnimDef.SeqActivation.Initial);
											}
										}
										break;
									}
								}
							}
						}

						//test for reference collider nodes on this object
						ZAnimDefRefNode[] recols = otherObject.GetComponents<ZAnimDefRefNode> ();
						bool isRefRecol = false;
						if (recols != null && recols.Length > 0) {
							isRefRecol = true;
						}
						bool dmgedRecol = false;
						if (isRefRecol) {
							foreach (ZAnimDefRefNode cnode in recols) {
								if (cnode.parentAnimDef != null) {
									switch (cnode.parentAnimDef.activation) {
									case AnimDef.AnimActivation.WeaponHit:
									case AnimDef.AnimActivation.WeaponOrCollideHit:
										if (cnode.parentAnimDef.health > 0f) {
											cnode.parentAnimDef.health = Mathf.MoveTowards (cnode.parentAnimDef.health, 0f, damage);
											if (cnode.parentAnimDef.health <= 0f) {
												cnode.parentAnimDef.CallAllEventsOfType (AnimDef.SeqActivation.Initial);
											}
											dmgedRecol = true;
										}
										break;
									}
								}
							}
						}
						if (dmgedRecol == false) {
							Collide (RecAnimUp (otherObject.transform.parent), damage, knockback, collisionPoint, owner);
						}
					}
				}
			}
		}

		/// <summary>
		/// Same damage walk as above, but it matches one activation type exactly and has no
		/// unit-part or network checks.
		/// </summary>
		public static void Collide (GameObject otherObject, float damage, AnimDef.AnimActivation triggerType) {
			if (otherObject != null) {
				ZAnimDefInstance[] animObjs = otherObject.GetComponents<ZAnimDefInstance> ();
				if (animObjs != null) {
					foreach (ZAnimDefInstance defInst in animObjs) {
						if (defInst.def != null && defInst.def.activation == triggerType) {
							if (defInst.def.health > 0f) {
								defInst.def.health = Mathf.MoveTowards (defInst.def.health, 0f, damage);
								if (defInst.def.health <= 0f) {
									//dealt enough damage to break
									defInst.def.CallAllEventsOfType (AnimDef.SeqActivation.Initial);
								}
							}
						}
					}
				}

				//test for reference collider nodes on this object
				ZAnimDefRefNode[] recols = otherObject.GetComponents<ZAnimDefRefNode> ();
				bool isRefRecol = false;
				if (recols != null && recols.Length > 0) {
					isRefRecol = true;
				}
				bool dmgedRecol = false;
				if (isRefRecol) {
					foreach (ZAnimDefRefNode cnode in recols) {
						if (cnode.parentAnimDef != null && cnode.parentAnimDef.activation == triggerType) {
							if (cnode.parentAnimDef.health > 0f) {
								cnode.parentAnimDef.health = Mathf.MoveTowards (cnode.parentAnimDef.health, 0f, damage);
								if (cnode.parentAnimDef.health <= 0f) {
									cnode.parentAnimDef.CallAllEventsOfType (AnimDef.SeqActivation.Initial);
								}
								dmgedRecol = true;
							}
						}
					}
				}
				if (dmgedRecol == false) {
					Collide (RecAnimUp (otherObject.transform.parent), damage, triggerType);
				}
			}
		}

		/// <summary>
		/// Starts at tr itself and climbs parents. It returns the first object carrying any
		/// ZAnimDefRefNode, or null once past the root.
		/// </summary>
		public static GameObject RecAnimUp (Transform tr) {
			GameObject returnsGO = null;
			if (tr != null) {
				ZAnimDefRefNode[] nodes = tr.gameObject.GetComponents<ZAnimDefRefNode>();
				if (nodes != null && nodes.Length > 0) {
					returnsGO = tr.gameObject;
				}
				if (returnsGO == null) {
					returnsGO = RecAnimUp (tr.parent);
				}
			}
			return returnsGO;
		}

		/// <summary>
		/// Returns null without a weapon or fire point. A beam is not added to the projectile list,
		/// so the caller must keep it; BurstFireTask stores it as soloBeam. A shell is added to
		/// owner.projectiles and adds its heat here.
		/// </summary>
		public static Projectile Shoot (Weapon own) {
			Projectile returns = null;
			if (own != null) {
				Mech mOwn = own.mechOwner;
				if (own.firePoint == null) {
					return null;
				}
				returns = new Projectile ();
				returns.owner = own;

				GameObject mdlFab = null;
				GameObject enfab = null;

				if (returns.owner.def.flyout != null) {
					mdlFab = returns.owner.def.flyout.mainModel;
					enfab = returns.owner.def.flyout.trail;
				}

				// Homing later needs a positive turn or pitch rate as well as this target.
				if (returns.mechOwner != null)
					returns.trackedTarget = returns.mechOwner.targetMainBody;
				if (returns.owner.def.beam != null) {
					if (mdlFab == null) {
						returns.bullet = GameObject.CreatePrimitive (PrimitiveType.Cube).transform;
						// The primitive's collider is removed so weapon raycasts cannot hit the
						// projectile itself.
						GameObject.Destroy (returns.bullet.gameObject.GetComponent<BoxCollider> ());
					} else {
						returns.bullet = GameObject.Instantiate (mdlFab).transform;
						// A beam prefab needs a MeshRenderer on its first child, which receives a
						// pooled or freshly cloned material pair.
						returns.laserBeamMesh = returns.bullet.GetChild (0).GetComponent<MeshRenderer> ();
						returns.myLaserMaterials = Projectile.DefaultLaserMaterials_InstantCopy ();
						returns.laserBeamMesh.materials = returns.myLaserMaterials;
					}
					returns.bullet.position = returns.owner.firePoint.gun.position;

					returns.bullet.rotation = returns.owner.firePoint.gun.rotation;
					Main.SetLayerRecursively (returns.bullet.gameObject, 2); //2 = ignoreraycast
					if (mOwn != null)
						returns.bullet.LookAt (own.ClampFinalPoint (mOwn.aimPoint.position, 90f));
				} else {
					if (mdlFab == null) {
						returns.bullet = GameObject.CreatePrimitive (PrimitiveType.Sphere).transform;
						GameObject.Destroy (returns.bullet.gameObject.GetComponent<SphereCollider> ());
					} else {
						returns.bullet = GameObject.Instantiate (mdlFab).transform;
					}
					returns.bullet.position = returns.owner.firePoint.gun.position;

					returns.bullet.rotation = returns.owner.firePoint.gun.rotation;
					if (enfab != null) {
						// Gauss and particle cannons get extra trails. Their materials are pulled
						// from the trail prefab's child hierarchy on first use and cached
						// statically.
						switch (returns.owner.crit.blueprint.specificType) {
						case CriticalBlueprint.SpecificType.GaussCannon:
							//gauss cannon trail

							float trailLength = 0.5f;

							GameObject trlObj = new GameObject ();
							trlObj.transform.SetParent (returns.bullet);
							trlObj.transform.localRotation = Quaternion.identity;
							trlObj.transform.localPosition = Vector3.zero;

							TrailRenderer tnx = trlObj.AddComponent<TrailRenderer> ();
							tnx.startWidth = 2.0f;
							tnx.endWidth = 0f;
							tnx.time = trailLength;
							tnx.textureMode = LineTextureMode.Tile;
							tnx.alignment = LineAlignment.View;

							if (Weapon.material_gaussTrail == null) {
								//"<the gauss cannon's shell vfx mesh>".sharedMaterials[0]
								Weapon.material_gaussTrail = enfab.transform.GetChild (0).GetChild (0).GetComponent<MeshRenderer> ().sharedMaterials [0];
								Weapon.material_gaussTrail.shader = Shader.Find ("Particles/Additive");
								// With Tile mode, the 1/32 scale stretches one texture repeat over
								// 32 world units of trail.
								Weapon.material_gaussTrail.SetTextureScale ("_MainTex", new Vector2(1f/32f, 1f));
								Weapon.material_gaussTrail.SetColor ("_TintColor", Color.white);
							}
							tnx.material = Weapon.material_gaussTrail;
							// The gauss trail reuses the shared gradient: it fades in over the
							// first 1%, stays opaque until 75%, then fades out.
							tnx.colorGradient = gradient_ppcTrail ;

							break;
						// The particle cannon gets sparks plus two ribbon trails at right angles
						// to each other.
						case CriticalBlueprint.SpecificType.ParticleCannon:
							//particle hit
							GameObject ppcHit = ParticleMachine.QuickPPCSparks ();
							ppcHit.transform.SetParent (returns.bullet);
							ppcHit.transform.localPosition = Vector3.zero;

							//particle cannon trail
							GameObject newTrlObj = new GameObject ();
							newTrlObj.transform.SetParent (returns.bullet);
							newTrlObj.transform.localRotation = Quaternion.identity;
							newTrlObj.transform.localPosition = Vector3.zero;
							newTrlObj.transform.localScale = Vector3.one;
							newTrlObj.transform.Rotate (0f, 90f, 0f, Space.Self);

							TrailRenderer tny = newTrlObj.AddComponent<TrailRenderer> ();
							tny.startWidth = 2f;
							tny.endWidth = 0.5f;
							tny.time = 0.25f;
							tny.textureMode = LineTextureMode.Tile;
							tny.alignment = LineAlignment.TransformZ;

							if (Weapon.material_ppcTrail == null) {
								Weapon.material_ppcTrail = enfab.transform.GetChild (0).GetComponent<MeshRenderer> ().sharedMaterials [0];
								Weapon.material_ppcTrail.shader = Shader.Find ("Particles/Additive");
								Weapon.material_ppcTrail.SetTextureScale ("_MainTex", new Vector2(1f/16f, 1f));
								Weapon.material_ppcTrail.SetColor ("_TintColor", Color.white);
							}
							tny.material = Weapon.material_ppcTrail;
							tny.colorGradient = gradient_ppcTrail ;

							// The second trail is cloned before the Light is added, so only the
							// first one lights. Clear drops any points the copy carried over.
							GameObject newTrlObj2 = GameObject.Instantiate(newTrlObj);

							newTrlObj2.transform.SetParent (returns.bullet);
							newTrlObj2.transform.localRotation = Quaternion.identity;
							newTrlObj2.transform.localPosition = Vector3.zero;
							newTrlObj2.transform.localScale = Vector3.one;
							newTrlObj2.transform.Rotate (0f, 90f, 0f, Space.Self);
							newTrlObj2.transform.Rotate (90f, 0f, 0f, Space.Self);
							newTrlObj2.GetComponent<TrailRenderer>().Clear();

							Light ppcTrailLight = newTrlObj.AddComponent<Light> ();
							ppcTrailLight.color = Color.blue;
							ppcTrailLight.range = 30f;
							ppcTrailLight.intensity = 10f;

							break;
						}

						// Every shell with a trail prefab also carries an instance of it at its
						// origin.
						Transform ovfx_parentDestroyed = GameObject.Instantiate (enfab).transform;

						ovfx_parentDestroyed.SetParent (returns.bullet);
						ovfx_parentDestroyed.localPosition = Vector3.zero;
						ovfx_parentDestroyed.localRotation = Quaternion.identity;
					}

					Main.SetLayerRecursively (returns.bullet.gameObject, 2); //2 = ignoreraycast

					// The shell aims at the clamped aim point and turns to fly backwards. With a
					// target, its up vector is set perpendicular to the plane holding the gun's
					// firing direction and the target, which keeps homing turns in that plane.
					if (mOwn != null) {
						returns.bullet.LookAt (own.ClampFinalPoint (mOwn.aimPoint.position, 90f));
						returns.bullet.Rotate (0f, 180f, 0f, Space.Self);
						if (returns.trackedTarget != null) {
							Vector3 yaw = returns.owner.firePoint.gun.forward * -1f;
							Vector3 axis = Vector3.Cross (yaw, returns.trackedTarget.position - returns.bullet.position);
							returns.bullet.rotation = Quaternion.LookRotation (returns.bullet.forward, axis);
						}
						// Missiles fired with no salvo spacing start up to one unit apart in local
						// x and y so they do not stack.
						if (returns.owner.crit.blueprint.specificType == CriticalBlueprint.SpecificType.MissileLauncher) {
							if (returns.owner.def.salvo.delta <= 0f) {
								returns.bullet.Translate (UnityEngine.Random.Range (-1f, 1f), UnityEngine.Random.Range (-1f, 1f), 0, Space.Self);
							}
						}
						mOwn.TorsoTwistRecoil(returns.owner.firePoint.gun.position, returns.owner.recoil, true);
						// Each shell adds vHeat(shellCount), so a full salvo adds that amount
						// shellCount times, matching heatIfFired.
						mOwn.heat += returns.owner.def.vHeat (returns.owner.shellCount);
					}
					returns.owner.projectiles.AddLast (returns);
					// Zeroed so that acceleration ramps up from rest.
					returns.speed = new Vector3 ();
				}
			}
			return returns;
		}
	}

	/// <summary>
	/// The mounted critical; def, ammo, owner and shellCount are all derived from it.
	/// </summary>
	public Critical crit;

	Critical _ammoDef;
	public Firepoint firePoint;

	float burstDelta;

	/// <summary>
	/// Fraction from 0 to 1. Fire requires at least 1, and Update refills it at recycleSpeed per
	/// second.
	/// </summary>
	public float recharge;
	/// <summary>
	/// Set when a beam ends, and blocks a new beam until recharge reaches 1 again, when Update
	/// clears it.
	/// </summary>
	public bool waitForFullRecharge = false;

	Mech _mechOwner;

	/// <summary>
	/// Mech heat after one trigger pull. With ammo, shellCount 4 and vHeat(4) = 2, this adds 8.
	/// </summary>
	public float heatIfFired {
		get {
			if (ammoDef != null) {
				return mechOwner.heat + def.vHeat (shellCount) * shellCount;
			} else {
				return mechOwner.heat + def.vHeat (1);
			}
		}
	}

	/// <summary>
	/// The gun's firing direction is local -z. The result is true when the aim point lies within
	/// threshold degrees of it.
	/// </summary>
	public bool GunCentered (float threshold = 5f) {
		if (mechOwner != null && firePoint != null) {
			Vector3 aimVector = firePoint.gun.InverseTransformPoint (mechOwner.aimPoint.position);
			//gun's facing direction is backwards, so the point direction has to invert the look direction
			if (Vector3.Angle (-Vector3.forward, aimVector) <= threshold) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Rotates the gun transform during the call and restores it before returning. The gun is
	/// flipped so +z faces the firing side, turned toward the target by at most threshold degrees,
	/// and the target's distance is laid along that clamped axis. A target 100 units away and 120
	/// degrees off, with a threshold of 90, becomes a point 100 units out at 90 degrees. Without a
	/// fire point, the input comes back unchanged.
	/// </summary>
	public Vector3 ClampFinalPoint (Vector3 inpotCoordinate, float threshold = 5f) {
		if (firePoint != null) {
			//inverse aim direction where -z = +z
			Quaternion initialRotation = firePoint.gun.rotation;
			firePoint.gun.forward = -firePoint.gun.forward;

			Quaternion invertRotation = firePoint.gun.rotation;
			firePoint.gun.LookAt (inpotCoordinate, firePoint.gun.up);
			Quaternion fullLookRotation = firePoint.gun.rotation;
			firePoint.gun.rotation = Quaternion.RotateTowards (invertRotation, fullLookRotation, threshold);

			Vector3 scaledCoords = firePoint.gun.InverseTransformPoint (inpotCoordinate);
			float scaledCoordsMg = scaledCoords.magnitude;
			scaledCoords.x = 0f;
			scaledCoords.y = 0f;
			scaledCoords = scaledCoords.normalized * scaledCoordsMg;
			scaledCoords = firePoint.gun.TransformPoint(scaledCoords);

			firePoint.gun.rotation = initialRotation;
			return scaledCoords;
		}
		return inpotCoordinate;
	}

	/// <summary>
	/// Returns null for a null critical. A mounted weapon starts fully recharged.
	/// </summary>
	public static Weapon Mount(Critical wcrit, Firepoint nfirePoint) {
		Weapon returnsWeap = null;
		if (wcrit != null) {
			returnsWeap = new Weapon ();
			returnsWeap.crit = wcrit;
			returnsWeap.firePoint = nfirePoint;
			returnsWeap.recharge = 1;
		}
		return returnsWeap;
	}

	static Gradient _gradient_ppcTrail = null;

	public static Gradient gradient_ppcTrail {
		get {
			if (_gradient_ppcTrail == null) {
				_gradient_ppcTrail = new Gradient ();
				GradientColorKey[] gradc = new GradientColorKey[2];
				GradientAlphaKey[] grada = new GradientAlphaKey[4];

				gradc [0].color = Color.white;
				gradc [0].time = 0f;
				gradc [1].color = Color.white;
				gradc [1].time = 1f;

				grada [0].alpha = 0f;
				grada [0].time = 0f;
				grada [1].alpha = 1f;
				grada [1].time = 0.01f;
				grada [2].alpha = 1f;
				grada [2].time = 0.75f;
				grada [3].alpha = 0f;
				grada [3].time = 1f;

				_gradient_ppcTrail.SetKeys (gradc, grada);
			}
			return _gradient_ppcTrail;
		}
	}

	public ZBallistic def {
		get {
			if (crit != null) {
				return crit.blueprint.weaponDfn;
			}
			return null;
		}
	}

	/// <summary>
	/// Null for unlimited-ammo criticals, or when no ammo is loaded. Needs crit set.
	/// </summary>
	public Critical ammoDef {
		get {
			//uses ammo if available
			if (crit.unlimitedAmmo == false) {
				return crit.usingAmmo;
			}
			return null;
		}
	}

	public float recoil {
		get {
			if (ammoDef != null) {
				// Dividing by projectilesPerShot, with 1 as the floor, splits the total across
				// shells. Recoil 12 over 4 shells gives 3 each.
				return ammoDef.blueprint.recoil/Mathf.Max (1f, ammoDef.blueprint.projectilesPerShot);
			} else {
				return def.recoil;
			}
		}
	}

	public float impactForce {
		get {
			if (ammoDef != null) {
				return ammoDef.blueprint.impactForce/Mathf.Max (1f, ammoDef.blueprint.projectilesPerShot);
			} else {
				return def.impact_force;
			}
		}
	}

	public float velocity {
		get {
			if (def != null)
				return def.velocity;
			return 0;
		}
	}

	public float acceleration {
		get {
			if (def != null)
				return def.acceleration;
			return 0;
		}
	}

	/// <summary>
	/// Shells per salvo: cannons take the count from loaded ammo, or 0 without ammo, and missiles
	/// take it from their own blueprint. Any other type gives 0, so its salvo task fires nothing.
	/// </summary>
	public int shellCount {
		get {
			switch (crit.blueprint.specificType) {
			case CriticalBlueprint.SpecificType.BulletCannon:
			case CriticalBlueprint.SpecificType.GaussCannon:
				if (ammoDef != null) {
					return ammoDef.blueprint.projectilesPerShot;
				}
				return 0;

			case CriticalBlueprint.SpecificType.MissileLauncher:
				return crit.blueprint.projectilesPerShot;
			}
			return 0;
		}
	}

	public object owner {
		get {
			if (crit != null)
				return crit.owner;
			return null;
		}
	}

	/// <summary>
	/// A beam refills in u_recharge_time seconds. Otherwise fire_rate is the refill per second, so
	/// a fire_rate of 2 gives 0.5 s.
	/// </summary>
	private float recycleSpeed {
		get {
			if (def.beam != null)
				return 1f / def.u_recharge_time;
			return def.fire_rate;
		}
	}

	/// <summary>
	/// Cached once found. While the owner is not a Variant, it is looked up again and returns null.
	/// </summary>
	public Mech mechOwner {
		get {
			if (_mechOwner == null) {
				if (owner != null && owner is Variant) {
					_mechOwner = (owner as Variant).mechUser;
				}
			}
			return _mechOwner;
		}
	}

	AudioSource audStream = null;
	AudioSource _recycleSound = null;

	/// <summary>
	/// Spawns a throwaway audio object on the gun and destroys it half a second after the clip
	/// ends.
	/// </summary>
	void MainSound () {
		if (def.fire != null && def.fire.soundCached != null && firePoint != null) {
			GameObject tempAudioMaker = new GameObject ("oneshotAudio");
			AudioSource src = tempAudioMaker.AddComponent<AudioSource> ();
			src.rolloffMode = AudioRolloffMode.Logarithmic;
			src.dopplerLevel = 0;
			src.spatialBlend = 1f;
			src.clip = def.fire.soundCached.clip;
			tempAudioMaker.transform.position = firePoint.transform.position;
			tempAudioMaker.transform.SetParent (firePoint.gun);
			src.volume = 1f;
			AudioTool.AddNew(src, AudioTool.Feature.BeginningEndClickRemove);
			src.Play ();
			GameObject.Destroy (tempAudioMaker, src.clip.length + .5f);
		}
	}

	/// <summary>
	/// Reuses one AudioSource on the fire point and starts it only when it is not already playing.
	/// </summary>
	void StreamSound () {
		if (def.flyout != null && def.flyout.soundCached != null) {
			if (audStream == null) {
				audStream = firePoint.gameObject.AddComponent<AudioSource> ();
				audStream.clip = def.flyout.soundCached.clip;
				audStream.dopplerLevel = 0f;
				audStream.spatialBlend = 1f;
				audStream.volume = 1f;
			}
			if (audStream.isPlaying == false) {
				audStream.Play ();
			}
		}
	}

	/// <summary>
	/// Null when the weapon has no recharge sound. Created on first read and kept.
	/// </summary>
	private AudioSource recycleSound {
		get {
			if (_recycleSound == null) {
				if (def.u_recharge_sndCached != null) {
					_recycleSound = firePoint.gameObject.AddComponent<AudioSource> ();
					_recycleSound.clip = def.u_recharge_sndCached.clip;
					_recycleSound.loop = true;
					_recycleSound.volume = 0.25f;
				}
			}
			return _recycleSound;
		}
	}

	/// <summary>
	/// One trigger pull. A salvo drains shellsLeft with a timer between shots, while a beam counts
	/// its fire time down in timer.
	/// </summary>
	public class BurstFireTask {
		public bool laserFiring = false;

		public float timer = 0f;
		public float subtimer = 0f;
		public int shellsLeft = 0;
		public Weapon weap = null;
		public ZBallistic.Salvo salvo {
			get {
				return weap.def.salvo;
			}
		}

		/// <summary>
		/// Salvo takes precedence over beam. A salvo empties recharge at the start, and a beam
		/// empties it when it ends.
		/// </summary>
		public static void BurstFire (Weapon w) {
			if (w != null) {
				BurstFireTask rets = new BurstFireTask ();
				rets.weap = w;
				if (w.def.salvo != null) {
					rets.shellsLeft = w.shellCount;
					w.recharge = 0f;
				} else if (w.def.beam != null) {
					rets.timer = w.def.u_fire_time;
					rets.laserFiring = true;
				}
				w.burstFireTasks.AddLast (rets);
			}
		}

		public void Update () {
			if (weap.def.salvo != null) {
				// Counts at twice real time, so a salvo.delta of 0.5 spaces shots 0.25 s apart. At
				// most one shell is fired per call.
				timer = Mathf.MoveTowards (timer, 0, Time.deltaTime * 2f);
				if (timer <= 0 && shellsLeft > 0) {
					//emitters shoot at rate
					Projectile.Shoot (weap);
					//reload timer tick
					timer = salvo.delta;
					shellsLeft--;
					weap.mechOwner.skipCoolingThisCycle = true;
				}
				if (shellsLeft <= 0) {
					//all shells dealt
					weap.burstFireTasksDel.AddLast (this);
				}
			} else if (weap.def.beam != null) {
				if (laserFiring) {
					// Real time here, so the beam lasts u_fire_time seconds.
					timer = Mathf.MoveTowards (timer, 0f, Time.deltaTime); //slow timer for proper coolant effect
					if (timer > 0) {
						if (weap.soloBeam == null) {
							weap.soloBeam = Projectile.Shoot (weap);
						}
						//under this case, big fat heat since the laser is continuous
						weap.mechOwner.heat += weap.def.vHeat(1)/weap.def.u_fire_time * Time.deltaTime;
						weap.mechOwner.skipCoolingThisCycle = true;
						weap.soloBeam.bullet.gameObject.SetActive (true);
						weap.soloBeam.Update ();
					}
					// MoveTowards lands exactly on 0, so this test is reached. The material pair
					// goes back to the pool only for prefab beams, then the beam is destroyed and
					// recharge starts over.
					if (timer == 0f) {
						if (weap.soloBeam != null) {
							if (weap.soloBeam.laserBeamMesh != null && weap.soloBeam.myLaserMaterials != null) { //then it exists
								Projectile.cachedLaserMaterials.AddLast (weap.soloBeam.myLaserMaterials);
							}
							GameObject.Destroy (weap.soloBeam.bullet.gameObject);
							weap.soloBeam.bullet = null;
							weap.soloBeam = null;

							weap.waitForFullRecharge = true;
							weap.recharge = 0;
						}
						weap.burstFireTasksDel.AddLast (this);
					}
				} else {
					// While laserFiring is false, the timer pauses and the beam is hidden.
					if (weap.soloBeam != null) {
						weap.soloBeam.bullet.gameObject.SetActive (false);
					}
				}
			}
		}
	}

	/// <summary>
	/// The live beam, if any. Fire starts no new burst while it is set.
	/// </summary>
	public Projectile soloBeam = null;

	LinkedList<Projectile> _projectiles;
	public LinkedList<Projectile> projectiles {
		get {
			if (_projectiles == null) {
				_projectiles = new LinkedList<Projectile> ();
			}
			return _projectiles;
		}
	}

	/// <summary>
	/// Filled by Projectile.Update and emptied at the end of Weapon.Update.
	/// </summary>
	LinkedList<Projectile> _projectileDeletionPool;
	public LinkedList<Projectile> projectileDeletionPool {
		get {
			if (_projectileDeletionPool == null) {
				_projectileDeletionPool = new LinkedList<Projectile> ();
			}
			return _projectileDeletionPool;
		}
	}

	LinkedList<BurstFireTask> _burstFireTasks;
	public LinkedList<BurstFireTask> burstFireTasks {
		get {
			if (_burstFireTasks == null) {
				_burstFireTasks = new LinkedList<BurstFireTask> ();
			}
			return _burstFireTasks;
		}
	}

	/// <summary>
	/// Filled by BurstFireTask.Update and emptied at the end of Weapon.Update.
	/// </summary>
	LinkedList<BurstFireTask> _burstFireTaskDel;
	public LinkedList<BurstFireTask> burstFireTasksDel {
		get {
			if (_burstFireTaskDel == null) {
				_burstFireTaskDel = new LinkedList<BurstFireTask> ();
			}
			return _burstFireTaskDel;
		}
	}

	/// <summary>
	/// Needs a full recharge and a fire point. Salvo and beam weapons spend one round per trigger
	/// pull, however many shells follow. Other weapons shoot one projectile with no ammo check.
	/// </summary>
	public void Fire () {
		//this method is null/undef safe to simply call.
		if (recharge >= 1f) {
			if (firePoint != null) {
				if (def.salvo != null || def.beam != null) {
					if (soloBeam == null) {
						if (waitForFullRecharge == false) {
							//first quickly check if can fire unlimited or has enough ammo.
							bool allowFire = false;
							if (crit.usingAmmo == null && crit.unlimitedAmmo) {
								allowFire = true;
							} else {
								if (crit.unlimitedAmmo == false && crit.usingAmmo != null) {
									if (crit.usingAmmo.ammoRounds > 0) {
										allowFire = true;
									}
								}
							}
							if (allowFire) {
								BurstFireTask.BurstFire (this);
								if (crit.usingAmmo != null) {
									crit.usingAmmo.ammoRounds--;
								}
								MainSound ();
							}
						}
					} else {
						// While a beam is alive, firing marks each queued task as firing and keeps
						// the stream sound going.
						foreach (BurstFireTask tsk in burstFireTasks) {
							tsk.laserFiring = true;
							StreamSound ();
						}
					}
				} else {
					Projectile.Shoot (this);
					MainSound ();
					recharge = 0;
				}
			}
		}
	}

	public void Update () {
		recharge = Mathf.MoveTowards (recharge, 1f, Time.deltaTime * recycleSpeed);
		// The recharge hum plays only for player-controlled mechs.
		if (mechOwner != null && mechOwner.controlMode == Mech.ControlMode.Player && recycleSound != null) {
			if (recharge < 1f) {
				if (recycleSound.isPlaying == false) {
					recycleSound.Play ();
					recycleSound.volume = 0.5f;
				}
			} else {
				if (recycleSound.isPlaying) {
					recycleSound.Stop ();
				}
			}
		}
		if (waitForFullRecharge) {
			waitForFullRecharge = (recharge < 1f);
		}

		// Projectiles update before tasks, so shells a task fires this frame first move on the
		// next frame.
		LinkedListNode<Projectile> curProj = projectiles.First;
		while (curProj != null) {
			curProj.Value.Update ();

			curProj = curProj.Next;
		}

		LinkedListNode<BurstFireTask> curTsk = burstFireTasks.First;
		while (curTsk != null) {
			curTsk.Value.Update ();

			curTsk = curTsk.Next;
		}

		if (projectileDeletionPool.Count > 0) {
			curProj = projectileDeletionPool.First;
			while (curProj != null) {
				projectiles.Remove (curProj.Value);

				// Particle cannon shells linger for 5 s so their sparks can finish. Other shells
				// are destroyed at once.
				switch (curProj.Value.owner.crit.blueprint.specificType) {
				case CriticalBlueprint.SpecificType.ParticleCannon:
					//give the particle cannon a moment to sustain its hit-object particle vfx after hitting
					GameObject.Destroy (curProj.Value.bullet.gameObject, 5f);
					break;
				default:
					//immediately destroy the object (don't bother sustaining particle lines)
					GameObject.Destroy (curProj.Value.bullet.gameObject);
					break;
				}

				curProj = curProj.Next;
			}
			projectileDeletionPool.Clear ();
		}
		if (burstFireTasksDel.Count > 0) {
			curTsk = burstFireTasksDel.First;
			while (curTsk != null) {
				burstFireTasks.Remove (curTsk.Value);
				curTsk = curTsk.Next;
			}
			burstFireTasksDel.Clear ();
		}
	}
}
