/*
 * Parses weapon and projectile definitions from a ZRD JSON text into ZBallistic objects and
 * prepares the sounds and scene models they use. ReadFromZRD walks the BALLISTICS list, fills the
 * scalar fields and the nested Mass, Beam, Salvo, Fire and Flyout parts, and resolves each sound
 * name through ZSound.FromFile. Main.reader must already hold its sound table, sound definitions
 * and world before reading, because names are resolved while parsing. Flyout.CacheModels runs
 * separately and clones hidden template objects from world nodes. ZNodeInstance unregisters its
 * node from an animation definition when its GameObject is destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SimpleJSON;
using UnityEngine;
using Newtonsoft.Json;

[System.Serializable]
public class ZBallistic {
	/// <summary>
	/// Taken from the even-index entry of the BALLISTICS list; the entry after it holds this
	/// weapon's properties.
	/// </summary>
	public string codename;
	public string desc;
	public int ammo_limit;
	public int catches_fire;
	public int detonate_on_water;
	public int show_on_radar;
	public float damage;
	public float gravity;
	public float impact_proximity;
	public float range;
	public float velocity;
	public float recoil;
	public float impact_force;
	public float fire_rate;
	public float u_recharge_time;
	public float u_fire_time;
	public string u_recharge_snd;
	public float lock_on;
	public float acceleration;
	public float turn_rate;
	public float pitch_rate;
	public float turn_suspend_time;
	public string namesound;
	// Mass
	[Serializable]
	public class Mass {
		/// <summary>
		/// Built from the first two elements of a "sphere" or "clan" node: element 0 becomes ton
		/// and element 1 becomes crits.
		/// </summary>
		public class TonCrit {
			public float ton;
			public int crits;
			public TonCrit(float t, int c) {
				ton = t;
				crits = c;
			}
		}
		/// <summary>
		/// Stays null when the MASS node has no "sphere" key; clan likewise.
		/// </summary>
		public TonCrit sphere;
		public TonCrit clan;
		public float ammo;
		public Mass() {
			
		}
	}
	public Mass mass;
	// Beam
	[Serializable]
	public class Beam {
		public float time_to_max_range;
		public float bounce;
		public float timed_damage;
		public float damage_at_max_range;
		/// <summary>
		/// Three floats from PULSE; stays the zero vector when PULSE is absent.
		/// </summary>
		public Vector3 pulse;
		public Beam() {
			
		}
	}
	public Beam beam;
	// Salvo
	[Serializable]
	public class Salvo {
		public int count;
		public int truecount;
		public int radius;
		public float delta;
		public float delay;
		public Salvo() {
			
		}
	}
	public Salvo salvo;

	// Fire/Flyout effects
	[Serializable]
	public class Fire {
		public AnimDef.NamePtr animation;
		public string sound;
		public ZSound soundCached;
		public Fire() {
			
		}
		// Reads ONE Fire object
		public static Fire FromZRD(JSONNode data) {
			Fire r = null;
			if (data != null && ZMechDFN.ZRDnode(data, "ANIMATION") != null) {
				r = new Fire();
				r.animation = new AnimDef.NamePtr {
					name = (string) ZMechDFN.ZRDnode(data, "ANIMATION")[0],
					pointer = (int) ZMechDFN.ZRDnode(data, "ANIMATION")[1]
				};
				r.sound = (string) ZMechDFN.ZRDnode(data, "SOUND")[0];
				
				#region SoundRegister name conversion
				// Each entry of the common set is a pair: element 0 is the register name and
				// element 1 a file path. The first match replaces the name with the bare file
				// name, so a path "fx/shot.wav" becomes "shot". With no match the raw name is
				// kept.
				JSONNode sounds = ZMechDFN.ZRDnode(Main.reader.mainReaderSoundDefs[0], "SETS/common");
				foreach (JSONNode audioClip in sounds) {
					if (audioClip[0] == r.sound) {
						r.sound = Path.GetFileNameWithoutExtension((string)audioClip[1]);
						break;
					}
				}
				#endregion

				// Null when no sound is registered under the resolved name.
				r.soundCached = ZSound.FromFile(r.sound);
			}
			return r;
		}
	}
	public Fire fire;
	[Serializable]
	public class Flyout {
		public string model;
		public string model_animation;
		public string sound;
		public string animation;
		public ZSound soundCached;
		/// <summary>
		/// The node fields act as the guard for CacheModels; while mainModelNode is null, every
		/// call searches again.
		/// </summary>
		private ZNode mainModelNode;
		private ZNode trailNode;
		public GameObject mainModel;
		public GameObject trail;
		public Flyout() {
			
		}
		/// <summary>
		/// Clears every cached reference first so that CacheModels rebuilds both clones from the
		/// current world.
		/// </summary>
		public void ResetCachedFX() {
			mainModelNode = null;
			trailNode = null;
			mainModel = null;
			trail = null;
			CacheModels();
		}
		
		// Caches CUnity versions (for faster instantiations), only done once!
		public void CacheModels() {
			if (mainModelNode == null) {
				if (Main.reader != null) {
					// Has a real model
					foreach (ZNode node in Main.reader.world.nodes) {
						if (node.name == model) {
							mainModelNode = node;
							break;
						}
					}
					// Has a model animation, or the real model to instantiate
					if (Main.reader.world.worldAnimation != null || mainModelNode != null) {
						if (mainModelNode == null) {
							// Find node that the anim definition applies to
							foreach (AnimDef a in Main.reader.world.worldAnimation) {
								if (a.anim_name.name == model_animation) {
									// Get node contained by this animdef
									foreach (ZNode node in Main.reader.world.nodes) {
										if (node.name == a.topNodeName) {
											mainModelNode = node;
											break;
										}
									}
									if (mainModelNode != null) {
										break;
									}
								}
							}
						}
						// Instance needs to be instantiated first, the chosen method was to disable the node, rewind and clone the animation backup
						if (mainModelNode != null) {
							// The template is activated and its animation instances are rewound
							// and given their Initial events, so the clone copies the starting
							// pose. The clone loses its ZAnimDefInstance components, is hidden
							// from the hierarchy, and the template is switched off again.
							mainModelNode.unityOb.SetActive(true);
							foreach (ZAnimDefInstance zadi in mainModelNode.unityOb.GetComponents(typeof(ZAnimDefInstance))) {
								zadi.ReInitialize();
								zadi.def.CallAllEventsOfType(AnimDef.SeqActivation.Initial);
							}
							mainModel = (GameObject) UnityEngine.Object.Instantiate(mainModelNode.unityOb);
							foreach (ZAnimDefInstance zadi in mainModel.GetComponents(typeof(ZAnimDefInstance))) {
								UnityEngine.Object.Destroy(zadi);
							}
							mainModel.hideFlags = HideFlags.HideInHierarchy;
							mainModelNode.unityOb.SetActive(false);
						}
						// Looks up the trail template the same way, using the flyout's animation
						// name.
						if (animation != null && Main.reader.world.worldAnimation != null) {
							foreach (AnimDef a in Main.reader.world.worldAnimation) {
								if (a.anim_name.name == animation) {
									// Get node contained by this animdef
									foreach (ZNode node in Main.reader.world.nodes) {
										if (node.name == a.topNodeName) {
											trailNode = node;
											break;
										}
									}
									if (trailNode != null) {
										break;
									}
								}
							}
						}
						// Trail is optional
						if (trailNode != null) {
							foreach (ZAnimDefInstance zadi in trailNode.unityOb.GetComponents(typeof(ZAnimDefInstance))) {
								zadi.ReInitialize();
								zadi.def.CallAllEventsOfType(AnimDef.SeqActivation.Initial);
							}
							trail = (GameObject) UnityEngine.Object.Instantiate(trailNode.unityOb);
							foreach (ZAnimDefInstance zadi in trail.GetComponents(typeof(ZAnimDefInstance))) {
								UnityEngine.Object.Destroy(zadi);
							}
							trail.hideFlags = HideFlags.HideInHierarchy;
						}
					}
				}
				// Disable meshcolliders
				if (mainModel != null) {
					Main.DisableAllMeshColliders(mainModel.transform);
				}
			}
		}
	}
	public Flyout flyout;

	/// <summary>
	/// Scales heat.x so that a value of 0.408 maps to 15, divides by shells, then applies
	/// Main.heatMultiplier. Example: heat.x 0.408 and shells 3 give 15 / 3 = 5 times the
	/// multiplier. Shells of zero or below count as 1, and an absent HEAT gives 0.
	/// </summary>
	public float vHeat(int shells = 1) {
		shells = Mathf.Max(shells, 1);
		float r = 0;
		r = (float)(heat.x * semiCBT_erPPCExpectedTotalHeat / erPPC_asFoundOnReader);
		return r / shells * Main.heatMultiplier;
	}
	// Set heat.x from a semiCBT heatLevel
	public float heat_cbtToReader {
		set {
			heat.x = (float)(value * erPPC_asFoundOnReader / semiCBT_erPPCExpectedTotalHeat);
		}
	}
	public ZSound namesoundCached;
	public ZSound u_recharge_sndCached;
	public bool fromCustomSheet;

	/// <summary>
	/// Static and writable, so changing either constant rescales vHeat for every ballistic at once.
	/// </summary>
	public static double semiCBT_erPPCExpectedTotalHeat = 15f;
	public static double erPPC_asFoundOnReader = 0.40799999237060547f;

	public Vector2 heat;
	public Vector2 zaps_hud;
	public Vector2 range_minimum;
	
	/// <summary>
	/// Returns null when data is null or parses to null. Otherwise json[0] must contain BALLISTICS
	/// as a flat list alternating codename and property node. Each scalar is read in its own try,
	/// so a missing key leaves that field at 0 or null. The result keeps the document's order.
	/// </summary>
	public static ZBallistic[] ReadFromZRD(string data) {
		ZBallistic[] r = null;
		if (data != null) {
			JSONNode json = JSONNode.Parse(data);
			if (json != null) {
				JSONNode node = ZMechDFN.ZRDnode(json[0], "BALLISTICS");
				LinkedList<ZBallistic> l = new LinkedList<ZBallistic>();
				// Steps by two, consuming one codename and its property node per pass.
				for (int i = 0; i < node.Count; i += 2) {
					ZBallistic blt = new ZBallistic();
					blt.codename = (string) node[i];
					try { blt.desc = (string) ZMechDFN.ZRDnode(node[i+1], "DESC")[0]; } catch {}
					try { blt.u_recharge_snd = (string) ZMechDFN.ZRDnode(node[i+1], "U_RECHARGE_SND")[0]; } catch {}
					try { blt.namesound = (string) ZMechDFN.ZRDnode(node[i+1], "NAMESOUND")[0]; } catch {}
					try { blt.ammo_limit = (int) ZMechDFN.ZRDnode(node[i+1], "AMMO_LIMIT")[0]; } catch {}
					try { blt.catches_fire = (int) ZMechDFN.ZRDnode(node[i+1], "CATCHES_FIRE")[0]; } catch {}
					try { blt.detonate_on_water = (int) ZMechDFN.ZRDnode(node[i+1], "DETONATE_ON_WATER")[0]; } catch {}
					try { blt.show_on_radar = (int) ZMechDFN.ZRDnode(node[i+1], "SHOW_ON_RADAR")[0]; } catch {}
					try { blt.damage = (float) ZMechDFN.ZRDnode(node[i+1], "DAMAGE")[0]; } catch {}
					try { blt.gravity = (float) ZMechDFN.ZRDnode(node[i+1], "GRAVITY")[0]; } catch {}
					try { blt.impact_force = (float) ZMechDFN.ZRDnode(node[i+1], "IMPACT_FORCE")[0]; } catch {}
					try { blt.impact_proximity = (float) ZMechDFN.ZRDnode(node[i+1], "IMPACT_PROXIMITY")[0]; } catch {}
					try { blt.range = (float) ZMechDFN.ZRDnode(node[i+1], "RANGE")[0]; } catch {}
					try { blt.velocity = (float) ZMechDFN.ZRDnode(node[i+1], "VELOCITY")[0]; } catch {}
					try { blt.recoil = (float) ZMechDFN.ZRDnode(node[i+1], "RECOIL")[0]; } catch {}
					try { blt.fire_rate = (float) ZMechDFN.ZRDnode(node[i+1], "FIRE_RATE")[0]; } catch {}
					try { blt.u_recharge_time = (float) ZMechDFN.ZRDnode(node[i+1], "U_RECHARGE_TIME")[0]; } catch {}
					try { blt.u_fire_time = (float) ZMechDFN.ZRDnode(node[i+1], "U_FIRE_TIME")[0]; } catch {}
					try { blt.lock_on = (float) ZMechDFN.ZRDnode(node[i+1], "LOCK_ON")[0]; } catch {}
					try { blt.acceleration = (float) ZMechDFN.ZRDnode(node[i+1], "ACCELERATION")[0]; } catch {}
					try { blt.turn_rate = (float) ZMechDFN.ZRDnode(node[i+1], "TURN_RATE")[0]; } catch {}
					try { blt.pitch_rate = (float) ZMechDFN.ZRDnode(node[i+1], "PITCH_RATE")[0]; } catch {}
					try { blt.turn_suspend_time = (float) ZMechDFN.ZRDnode(node[i+1], "TURN_SUSPEND_TIME")[0]; } catch {}

					// Resolved at once, so Main.reader.sounds must already be filled; a miss
					// leaves the cached sound null.
					if (blt.u_recharge_snd != null) {
						blt.u_recharge_sndCached = ZSound.FromFile(blt.u_recharge_snd);
					}

					// MASS
					JSONNode mass = ZMechDFN.ZRDnode(node[i+1], "MASS");
					if (mass != null) {
						blt.mass = new Mass();
						JSONNode ton = ZMechDFN.ZRDnode(mass, "sphere");
						if (ton != null) {
							blt.mass.sphere = new Mass.TonCrit((float)ton[0], (int)ton[1]);
						}
						ton = ZMechDFN.ZRDnode(mass, "clan");
						if (ton != null) {
							blt.mass.clan = new Mass.TonCrit((float)ton[0], (int)ton[1]);
						}
					}
					// BEAM
					JSONNode beam = ZMechDFN.ZRDnode(node[i+1], "BEAM");
					if (beam != null) {
						blt.beam = new Beam();
						try { blt.beam.bounce = (float) ZMechDFN.ZRDnode(beam, "BOUNCE")[0]; } catch {}
						try { blt.beam.damage_at_max_range = (float) ZMechDFN.ZRDnode(beam, "DAMAGE_AT_MAX_RANGE")[0]; } catch {}
						try { blt.beam.timed_damage = (float) ZMechDFN.ZRDnode(beam, "TIMED_DAMAGE")[0]; } catch {}
						try { blt.beam.time_to_max_range = (float) ZMechDFN.ZRDnode(beam, "TIME_TO_MAX_RANGE")[0]; } catch {}
						JSONNode pulse = ZMechDFN.ZRDnode(beam, "PULSE");
						if (pulse != null) {
							blt.beam.pulse = new Vector3((float)pulse[0], (float)pulse[1], (float)pulse[2]);
						}
					}
					// SALVO
					JSONNode salvo = ZMechDFN.ZRDnode(node[i+1], "SALVO");
					if (salvo != null) {
						blt.salvo = new Salvo();
						try { blt.salvo.count = (int) ZMechDFN.ZRDnode(salvo, "count")[0]; } catch {}
						try { blt.salvo.truecount = (int) ZMechDFN.ZRDnode(salvo, "truecount")[0]; } catch {}
						try { blt.salvo.radius = (int) ZMechDFN.ZRDnode(salvo, "radius")[0]; } catch {}
						try { blt.salvo.delta = (float) ZMechDFN.ZRDnode(salvo, "delta")[0]; } catch {}
						try { blt.salvo.delay = (float) ZMechDFN.ZRDnode(salvo, "delay")[0]; } catch {}
					}
					// FIRE & FLYOUT
					try {
						blt.fire = Fire.FromZRD(ZMechDFN.ZRDnode(node[i+1], "FIRE"));
					} catch {
					}
					JSONNode flyout = ZMechDFN.ZRDnode(node[i+1], "FLYOUT");
					// Only the names are stored here; models are found later, when CacheModels is
					// called.
					if (flyout != null) {
						blt.flyout = new Flyout();
						try { blt.flyout.animation = (string) ZMechDFN.ZRDnode(flyout, "ANIMATION")[0]; } catch {}
						try { blt.flyout.model = (string) ZMechDFN.ZRDnode(flyout, "MODEL")[0]; } catch {}
						try { blt.flyout.model_animation = (string) ZMechDFN.ZRDnode(flyout, "MODEL_ANIMATION")[0]; } catch {}
						try { blt.flyout.sound = (string) ZMechDFN.ZRDnode(flyout, "SOUND")[0]; } catch {}
						if (blt.flyout.sound != null) {
							blt.flyout.soundCached = ZSound.FromFile(blt.flyout.sound);
						}
					}
					// Optionals
					JSONNode vec2Holder = ZMechDFN.ZRDnode(node[i+1], "HEAT");
					if (vec2Holder != null) {
						blt.heat = new Vector2((float)vec2Holder[0], (float)vec2Holder[1]);
					}
					vec2Holder = ZMechDFN.ZRDnode(node[i+1], "ZAPS_HUD");
					if (vec2Holder != null) {
						blt.zaps_hud = new Vector2((float)vec2Holder[0], (float)vec2Holder[1]);
					}
					vec2Holder = ZMechDFN.ZRDnode(node[i+1], "RANGE_MINIMUM");
					if (vec2Holder != null) {
						blt.range_minimum = new Vector2((float)vec2Holder[0], (float)vec2Holder[1]);
					}
					l.AddLast(blt);
				}
				r = new ZBallistic[l.Count];
				l.CopyTo(r, 0);
			}
		}
		return r;
	}

}
[System.Serializable]
public class ZSound {
	public string name;
	public AudioClip clip;
	public bool looped;
	
	/// <summary>
	/// TryGetValue returns null for an unknown name without throwing. The catch and its log run
	/// only on exceptions, such as a null name or no reader.
	/// </summary>
	public static ZSound FromFile(string name) {
		try {
			ZSound sound;
			Main.reader.sounds.TryGetValue(name, out sound);
			return sound;
		} catch {
			Debug.LogFormat("Sound '{0}' not found", name);
			return null;
		}
	}
}
// Registrable Unity objects
public class ZNodeInstance : UnityEngine.MonoBehaviour {
	/// <summary>
	/// Passed to RemoveNodePointer when the object is destroyed.
	/// </summary>
	public ZNode zNode;
	void Start () {
	
	}
	
	/// <summary>
	/// The pointer is removed only if the object has a ZAnimDefInstance. A ZAnimDefRefNode with a
	/// parent definition redirects removal to the parent's instance.
	/// </summary>
	void OnDestroy () {
		ZAnimDefInstance anim = null;
		anim = gameObject.GetComponent<ZAnimDefInstance>();
		if (anim != null) {
			ZAnimDefRefNode refN = gameObject.GetComponent<ZAnimDefRefNode>();
			if (refN != null && refN.parentAnimDef != null) {
				anim = refN.parentAnimDef.defInstance;
			}
		}
		if (anim != null) {
			anim.def.RemoveNodePointer(zNode);
		}
	}
}
