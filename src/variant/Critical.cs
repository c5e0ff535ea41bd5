/*
 * Models one piece of equipment occupying critical slots in a mech variant, plus static helpers
 * that place equipment into body parts, count free slots, keep engine, gyro and heat sink data
 * consistent, and build a save template. Assigning owner drives most of the behaviour: a Variant
 * owner registers the item, fills the engine, gyro or MASC slot, mounts weapons and rebuilds
 * engine heat sinks, while clearing it unregisters the item, drops its weapons and diagram
 * entries, and detaches engine heat sinks with an engine. Add validates placement and space, then
 * sets blueprint, mechPart and owner in that order, because the owner setter reads the first two.
 * Engine rating changes look up weights in Main.engines and then refresh gyro weight and heat sink
 * layout. The mech lab UI is reached through the static MainUI.mainUI and is refreshed as a side
 * effect.
 */
using System.Collections.Generic;
using UnityEngine;

public class Critical
{
	/// <summary>
	/// Each value is a single bit, so an item spanning several parts stores their union in
	/// mechPart, e.g. TorsoC | TorsoL = 6. AutoFixed is also a bit, and Add keeps it in the union
	/// for fixed items.
	/// </summary>
	[System.Flags]
	public enum MechPart
	{
		None    = 0,
		Head    = 1 << 0, // 1
		TorsoL  = 1 << 1, // 2
		TorsoC  = 1 << 2, // 4
		TorsoR  = 1 << 3, // 8
		ArmL    = 1 << 4, // 16
		ArmR    = 1 << 5, // 32
		LegL    = 1 << 6, // 64
		LegR    = 1 << 7, // 128
		AutoFixed = 1 << 8, // 256
	}

	/// <summary>
	/// FromArmorLocation maps each _B entry to the same MechPart as its plain counterpart.
	/// </summary>
	public enum ArmorPointLocation
	{
		None,
		Head,
		TorsoL,
		TorsoL_B,
		TorsoC,
		TorsoC_B,
		TorsoR,
		TorsoR_B,
		ArmL,
		ArmR,
		LegL,
		LegR
	}

	/// <summary>
	/// Shared by every critical; functional scales it per type, so with 3 most items fail at 3
	/// hits, gyros and life support at 6, engines at 9.
	/// </summary>
	public static int criticalHitMultiplier = 3;
	public bool customFlag1;
	public bool customFlag2;
	public bool customFlag3;
	public int customInt1;
	public float customFloat1;
	public float customFloat2;
	/// <summary>
	/// Backing field for hits; only the hits setter plays the alert sound.
	/// </summary>
	float _hits; 
	public bool blownOff;

	public float hits
	{
		get{return _hits;}
		set{
			// The sound plays only when hits rises from below the multiplier to at or above it,
			// and only for a player-controlled mech that has betty; e.g. 2 to 3 plays, 3 to 4 and
			// 2 to 2 do not.
			if (value != _hits){
				if (value >= criticalHitMultiplier && _hits < criticalHitMultiplier && value >= criticalHitMultiplier
					 && ownerMech != null && ownerMech.controlMode == Mech.ControlMode.Player && ownerMech.betty != null){
					ownerMech.betty.Play(ownerMech.betty.snd_criticalHit);
				}
				_hits = value;
			}
		}
	}
	/// <summary> ( Game Mechanic ) Returns true if the mechpart that this critical is located in is functional overall. </summary>
	/// <value><c>true</c> if functional; otherwise, <c>false</c>.</value>
	public bool functional { get{
			// A blown-off item is never functional, whatever its hit count.
			if (blownOff != true) {
				switch (blueprint.specificType) {
				case CriticalBlueprint.SpecificType.Engine:
					// With the multiplier at 3, an engine stays functional for hits 0 to 8.
					return hits < criticalHitMultiplier * 3;
				case CriticalBlueprint.SpecificType.Gyro:
				case CriticalBlueprint.SpecificType.LifeSupport:
					return hits < criticalHitMultiplier * 2;
				default:
					return hits < criticalHitMultiplier;
				}
			} else {
				return false;
			}
		}}
	/// <summary>
	/// Stored in runtimeBoolean1; reads false unless this is a MASC owned by a variant, and writes
	/// are ignored in the same cases.
	/// </summary>
	public bool mascEngaged {
		get {
			if (blueprint.specificType == CriticalBlueprint.SpecificType.MASC && ownerVariant != null){
				return runtimeBoolean1;
			} else {
				return false;
			}
		} 
		set {
			if (value != runtimeBoolean1 && blueprint.specificType == CriticalBlueprint.SpecificType.MASC && ownerVariant != null){
				runtimeBoolean1 = value;
			}
		}
	}
	/// <summary> Custom runtime variable designed to be unique to the mechwarrior, used for flagging certain mech critical effects that occur on a turn basis. </summary>
	/// <value><c>true</c> if runtime boolean1; otherwise, <c>false</c>.</value>
	public bool runtimeBoolean1;

	/// <summary>
	/// Held as object; only a Variant owner is recognised by ownerVariant, so any other owner type
	/// makes ownerVariant and ownerMech null.
	/// </summary>
	object _owner;
	public object owner {
		get{
			return _owner;
		} set {
			// Diagram arrangement is deferred until after _owner is assigned, so ArrangeCriticals
			// sees this item already owned by the new variant.
			bool load_mechlab_post = false;
			bool ownerChanged = false;
			if (_owner != value) {
				ownerChanged = true;

				// Detach from the previous variant first: drop it from the criticals list and
				// clear whichever of engine, gyro or MASC points at it.
				if (ownerVariant != null) {
					ownerVariant.criticals.Remove (this);
					if (ownerVariant.engine == this) {
						ownerVariant.engine = null;
					} else if (ownerVariant.gyro == this) {
						ownerVariant.gyro = null;
					} else if (ownerVariant.masc == this) {
						ownerVariant.masc = null;
					}

					// Weapon keys are collected first and removed afterwards, because removing
					// from a Dictionary while enumerating it throws; currentWeapon is cleared when
					// it points at a removed weapon.
					switch (blueprint.criticalType) {
					case CriticalBlueprint.CriticalType.Weapon:
						LinkedList<int> removedKeys = null;
						foreach (KeyValuePair<int, Weapon> item in ownerVariant.weapons) {
							if (item.Value.crit == this) {
								if (removedKeys == null) {
									removedKeys = new LinkedList<int>();
								}
								removedKeys.AddLast (item.Key);
								if (ownerVariant.currentWeapon == item.Value) {
									ownerVariant.currentWeapon = null;
								}
							}
						}
						if (removedKeys != null) {
							foreach (int key in removedKeys) {
								ownerVariant.weapons.Remove (key);
							}
						}
						// The weapons panel is destroyed when it shows this variant, so it is not
						// left listing removed weapons.
						if (MainUI.mainUI != null && MainUI.mainUI.weapons != null) {
							if (MainUI.mainUI.weapons.owner.variant == ownerVariant) {
								MainUI.mainUI.weapons.Destroy ();
							}
						}
						break;
					}
				}
				// A new Variant owner is registered here, before _owner changes; non-Variant
				// owners get no registration.
				if (value != null) {//New owner being set
					if (value is Variant) { //The new owner is a variant
						Variant valVariant = value as Variant;
						SpecificItemSetup_OnAddToVariant (valVariant);
						if (mechLab != null && mechLab.diagram != null) {
							if (mechLab.diagram.subject == valVariant) {
								load_mechlab_post = true;
							}
						}
					}

				} else { //Item is losing owner
					// _owner is not yet reassigned, so ownerVariant here is still the old variant
					// being left.
					if (ownerVariant != null) {
						switch (blueprint.specificType) {
						case CriticalBlueprint.SpecificType.Gyro :
							ownerVariant.gyro = null;
							break;
						// Losing an engine detaches every engine and extra engine heat sink; they
						// are collected first because each owner = null changes
						// ownerVariant.criticals.
						case CriticalBlueprint.SpecificType.Engine :
							ownerVariant.engine = null;
							LinkedList < Critical > HeatsinkDeletion = null;
							foreach (Critical ci in ownerVariant.criticals) {
								if (ci.engineHeatsink || ci.extraEngineHeatsink) {
									if (HeatsinkDeletion == null) {
										HeatsinkDeletion = new LinkedList<Critical> ();
									}
									HeatsinkDeletion.AddLast (ci); 
								}
							}
							if (HeatsinkDeletion != null) {
								foreach (Critical n in HeatsinkDeletion) {
									n.owner = null;
								}
							}
							break;
						}
						// Diagram entries for this item are collected, removed from the list, and
						// their objects given MechlabItemRemoval.
						if (mechLab != null && mechLab.diagram != null) {
							if (mechLab.diagram.subject == ownerVariant) {
								LinkedList<MainUI.CriticalLabItem> unitDeletionList = null;
								foreach (MainUI.CriticalLabItem unit in mechLab.diagram.items) {
									if (unit.critical == this) {
										if (unitDeletionList == null) {
											unitDeletionList = new LinkedList<MainUI.CriticalLabItem> ();
										}
										unitDeletionList.AddLast (unit);
									}
								}
								if (unitDeletionList != null) {
									foreach (MainUI.CriticalLabItem n in unitDeletionList) {
										mechLab.diagram.items.Remove (n);
										n.main.gameObject.AddComponent<MechlabItemRemoval> ();
									}
								}
							}
						}
					}

				}
			}
			_owner = value;
			// Follow-up work runs only when the owner really changed.
			if (ownerChanged == true) {
				if (ownerVariant != null) {
					if (ownerVariant.engine == this) {
						// The rating is derived from tonnage, e.g. 50 tons gives 100; the
						// engineRate setter may already rebuild heat sinks and gyro weight when
						// the rate changes, and these calls repeat that work.
						ownerVariant.engine.engineRate = Mathf.RoundToInt (ownerVariant.tonnage * 2);
						EngineHeatsinks_Setup (ownerVariant);
						if (ownerVariant.gyro != null) {
							ownerVariant.gyro.UpdateGyroWeight ();
						}
					}

					// Runs for every item gaining a Variant owner; MountIfWeapon ignores anything
					// not a weapon.
					MountIfWeapon ();
				}
				// All eight parts are rearranged when the diagram shows the variant this item
				// joined.
				if (load_mechlab_post == true) {
					mechLab.diagram.ArrangeCriticals (MechPart.Head, this);
					mechLab.diagram.ArrangeCriticals (MechPart.TorsoC, this);
					mechLab.diagram.ArrangeCriticals (MechPart.TorsoL, this);
					mechLab.diagram.ArrangeCriticals (MechPart.TorsoR, this);
					mechLab.diagram.ArrangeCriticals (MechPart.ArmL, this);
					mechLab.diagram.ArrangeCriticals (MechPart.ArmR, this);
					mechLab.diagram.ArrangeCriticals (MechPart.LegL, this);
					mechLab.diagram.ArrangeCriticals (MechPart.LegR, this);
				}
			}
		}
	}

	/// <summary>
	/// Idempotent registration: the item is added to the criticals list only if absent, and an
	/// existing engine, gyro or MASC reference is overwritten without being detached.
	/// </summary>
	public void SpecificItemSetup_OnAddToVariant(Variant v){
		if (v != null){
			if (!v.criticals.Contains(this)){
				v.criticals.AddLast(this);
			}
			switch (blueprint.specificType){
			case CriticalBlueprint.SpecificType.Gyro :
				v.gyro = this;
				break;
			case CriticalBlueprint.SpecificType.Engine :
				v.engine = this;
				break;
			case CriticalBlueprint.SpecificType.MASC :
				v.masc = this;
				break;
			}
		}
	}

	/// <summary>
	/// Sets the owner with none of the owner setter's side effects: no list registration, slot
	/// assignment, weapon mounting or UI update.
	/// </summary>
	public object ownerForced {
		get{
			return _owner;
		} set {
			_owner = value;
		}
	}
	/// <summary>
	/// Mounts only weapons with a weaponDfn on a variant that a mech is using, at the next free
	/// firepoint of mechPart; nothing happens if none is free.
	/// </summary>
	public void MountIfWeapon ()
	{
		switch (blueprint.criticalType) {
		case CriticalBlueprint.CriticalType.Weapon:
			if (blueprint.weaponDfn != null && ownerMech != null) {
				Firepoint avail_fire = ownerMech.NextAvailFirepoint (mechPart);
				if (avail_fire != null) {
					// The new weapon's key is the dictionary's count before the add, e.g. 0 for
					// the first weapon.
					ownerMech.weapons.Add (ownerMech.weapons.Count, Weapon.Mount (this, avail_fire));
					if (ownerMech.controlMode == Mech.ControlMode.Player) {
						if (MainUI.mainUI != null && MainUI.mainUI.weapons != null) {
							// The weapons panel is destroyed when it belongs to this mech, for
							// player-controlled mechs only.
							if (MainUI.mainUI.weapons.owner == ownerMech) {
								MainUI.mainUI.weapons.Destroy ();
							}
						}
					}
				}
			}
			break;
		}
	}
	/// <summary>
	/// Null when no MainUI instance exists, which callers check before touching the diagram.
	/// </summary>
	public MainUI.MechLab mechLab{
		get{
			if (MainUI.mainUI != null){
				return MainUI.mainUI.mechLab;
			} else {
				return null;
			}
		}
	}
	/// <summary>
	/// Returns owner only when it is a Variant, otherwise null.
	/// </summary>
	public Variant ownerVariant {
		get{
			if (owner != null) {
				if (owner is Variant) {
					return owner as Variant;
				} else {
					return null;
				}
			} else {
				return null;
			}
		}
	}
	/// <summary>
	/// The mech using the owning variant, or null when there is no variant.
	/// </summary>
	public Mech ownerMech{
		get{
			if (ownerVariant != null) {
				return ownerVariant.mechUser;
			} else {
				return null;
			}
		}
	}
	CriticalBlueprint _blueprint;
	/// <summary> Update the critical blueprint used by the mech critical slot. Mech lab items showing the new blueprint get their labels refreshed. </summary>
	/// <value>The blueprint.</value>
	public CriticalBlueprint blueprint {
		get {
			return _blueprint;
		}
		// On a change, diagram items whose blueprint equals the new one get label, slot count and
		// weight text rewritten; engine heat sinks get the "Engine " prefix.
		set {
			if (_blueprint != value) {
				_blueprint = value;

				if (MainUI.mainUI != null) {
					MainUI.MechLab ml = MainUI.mainUI.mechLab;
					if (ml != null) {
						if (ml.diagram != null) {
							foreach (MainUI.CriticalLabItem ci in ml.diagram.items) {
								if (ci.blueprint == _blueprint) {
									string prefix = string.Empty;
									if (ci.critical.engineHeatsink) {
										prefix = "Engine ";
									}
									ci.label.text = prefix + ci.blueprint.name;
									ci.crt.text = ci.crits.ToString ();
									ci.ton.text = ci.weight.ToString ();
								}
							}
						}
					}
				}

			}
		}
	}

	/// <summary> From a visual representation of the mech, what mech part is the specified part directly connecting off from toward the outer portion of the mech|torso? </summary>
	/// <returns>The outward mech part.</returns>
	/// <param name="fromPart">From part.</param>
	public static MechPart AdjacentPart_Outward(MechPart fromPart){
		// Walks all eight parts in one cycle: Head, TorsoC, TorsoL, ArmL, LegL, TorsoR, ArmR,
		// LegR, back to Head.
		switch (fromPart){
		case MechPart.Head:
			return MechPart.TorsoC;
		case MechPart.TorsoC:
			return MechPart.TorsoL;
		case MechPart.TorsoL:
			return MechPart.ArmL;
		case MechPart.ArmL:
			return MechPart.LegL;

		case MechPart.LegL:
			return MechPart.TorsoR;
		case MechPart.TorsoR:
			return MechPart.ArmR;
		case MechPart.ArmR:
			return MechPart.LegR;
		case MechPart.LegR:
			return MechPart.Head;
		}

		// None, AutoFixed and any combined flag value fall through to None.
		return MechPart.None;
	}

	/// <summary>
	/// Fixed items may hold several bits here, so compare with &amp; rather than == when testing
	/// for a part.
	/// </summary>
	MechPart _mechPart;
	public MechPart mechPart {
		get {
			return _mechPart;
		}
		set {
			if (value != _mechPart) {
				_mechPart = value;
			}
		}
	}
	/// <summary> Returns part from armorpointlocation. This is to determine where a projectile will draw it's blood from. </summary>
	/// <returns>The armor location.</returns>
	/// <param name="apl">Apl.</param>
	public static MechPart FromArmorLocation(ArmorPointLocation apl){
		// Front and _B torso locations map to the same torso part.
		switch (apl){
		case ArmorPointLocation.TorsoC:
		case ArmorPointLocation.TorsoC_B:
			return MechPart.TorsoC;
		case ArmorPointLocation.TorsoL:
		case ArmorPointLocation.TorsoL_B:
			return MechPart.TorsoL;
		case ArmorPointLocation.TorsoR:
		case ArmorPointLocation.TorsoR_B:
			return MechPart.TorsoR;
			
		case ArmorPointLocation.ArmL:
			return MechPart.ArmL;
		case ArmorPointLocation.ArmR:
			return MechPart.ArmR;

		case ArmorPointLocation.LegL:
			return MechPart.LegL;
		case ArmorPointLocation.LegR:
			return MechPart.LegR;
			
		case ArmorPointLocation.Head:
			return MechPart.Head;
		}
		// None falls through to Head.
		return MechPart.Head;
	}
	/// <summary>The customizable weight of non-static specific items. Resolves down to the CriticalBlueprint's weight value if there isn't any custom variables for it. </summary>
	/// <value>The weight.</value>
	public float weight {
		// Engines and gyros read customFloat2, which the engineRate setter and UpdateGyroWeight
		// fill; other types read the blueprint weight.
		get {
			switch (blueprint.specificType) {
			case CriticalBlueprint.SpecificType.Gyro :
			case CriticalBlueprint.SpecificType.Engine :
				return customFloat2;
			default:
				return blueprint.weight;
			}

		}
		set {
			// Only gyros store a written weight; writes to any other type are dropped.
			switch (blueprint.specificType) {
			case CriticalBlueprint.SpecificType.Gyro :
				customFloat2 = value;
				break;
			}
		}
	}
	/// <summary>The customizable critical need of non-static specific items. Resolves down to the CriticalBlueprint's critical value if there isn't any custom variables for it. </summary>
	public int criticals {
		// Slot need: heat sinks held in the engine or as extra engine heat sinks take 0 slots, and
		// split modular pieces take Min(1, critsAny), so critsAny 0 gives 0.
		get {
			switch (blueprint.specificType) {
			case CriticalBlueprint.SpecificType.HeatSink:
				if (engineStoredHeatsink || extraEngineHeatsink) {
					return 0;
				} else {
					return blueprint.CriticalsNeeded (mechPart, ownerVariant);
				}
			case CriticalBlueprint.SpecificType.ModularArmor:
			case CriticalBlueprint.SpecificType.ModularInternal:
				if (blueprint.isSplitModularCustomizable) {
					return Mathf.Min (1, blueprint.critsAny);
				} else {
					return blueprint.CriticalsNeeded (mechPart, ownerVariant);
				}
				
			default:
				return blueprint.CriticalsNeeded (mechPart, ownerVariant);
			}
		}
	}
	/// <summary> Adds modular armor or internal criticals to the variant. </summary>
	/// <returns>The added critical.</returns>
	/// <param name="bp">Bp.</param>
	/// <param name="ownerVariant">Owner variant.</param>
	public static Critical AddModular (CriticalBlueprint bp, Variant ownerVariant) {
		if (bp != null) {
			switch (bp.specificType) {
			case CriticalBlueprint.SpecificType.ModularArmor :
			case CriticalBlueprint.SpecificType.ModularInternal :
				Critical result = null;

				int criticalsNeeded = bp.CriticalsNeeded (MechPart.AutoFixed, ownerVariant);
				// Placement is tried only when the variant's total space plus its armor critical
				// count covers the need for the whole set.
				if (ownerVariant.totalCriticalSpace + ownerVariant.armorCriticalCount >= criticalsNeeded) {
					if (bp.isSplitModularCustomizable) {
						// A split blueprint becomes one piece per needed slot, spread over the
						// body by repeated CriticalDistribute passes from TorsoC.
						LinkedList<CriticalBlueprint> pieces = new LinkedList<CriticalBlueprint> ();
						for (int i = 0; i < criticalsNeeded; i++) {
							pieces.AddLast (bp);
						}
						// If no part accepts a piece the list never shrinks, so the loop stops
						// after 101 passes and logs an error.
						int loopGuard = 0;
						while (pieces.Count > 0) {
							loopGuard++;

							// result holds only the top-level add of the last pass, so it may be
							// null even when earlier passes placed pieces.
							result = CriticalDistribute (pieces, ownerVariant, MechPart.TorsoC);

							if (loopGuard > 100) {
								Debug.LogError ("Stack overflow!");
								break;
							}
						}
					} else {
						// Non-split modular blueprints are placed as one fixed item.
						result = Critical.Add (ownerVariant, bp, MechPart.AutoFixed, true);

					}
				}
				return result;
			}
		}
		return null;
	}
	/// <summary>
	/// Filled lazily from blueprint.customInt4 on the first read of an ammo-type item; non-ammo
	/// items read 0 unless set.
	/// </summary>
	int _ammoRounds;
	bool _ammoFetched;
	/// <summary> How much ammo is in this bin? Never NULL, and is 0 if not an ammo bin or ammo empty. <b>(Use for ammo critical reading)</b> </summary>
	public int ammoRounds { 
		get {
			if (_ammoFetched != true && blueprint.criticalType == CriticalBlueprint.CriticalType.Ammo){
				_ammoRounds = blueprint.customInt4;
				_ammoFetched = true;
			}
			return _ammoRounds;
		} set {
			_ammoRounds = value;
		}
	}

	/// <summary>
	/// Set only inside the usingAmmo getter, when the blueprint lists no ammo types.
	/// </summary>
	bool _unlimitedAmmo;
	/// <summary> Returns true if the critical is a bin that should be flagged with infinite ammunition. </summary>
	/// <value><c>true</c> if unlimited ammo; otherwise, <c>false</c>.</value>
	public bool unlimitedAmmo { get{ return _unlimitedAmmo; } }

	/// <summary> Get the sum total of all rounds in this instance of Critical. Returns 0 if none. </summary>
	/// <value>The total ammo.</value>
	public int totalAmmo { get {
			// Sums the bins found by the last usingAmmo scan, so it reads 0 until usingAmmo has
			// found a bin.
			if (_ammoBins != null) {
				int stotal = 0;
				foreach (Critical c in _ammoBins) {
					stotal += c.ammoRounds;
				}
				return stotal;
			} else { 
				return 0;
			}
		} }

	List<Critical> _ammoBins;
	bool _ammoAlreadyFetched;
	Critical _usingAmmo;
	/// <summary> Check current ammo status of this weapon. Rounds 'spent', 'usingAmmo' assigned to next bin. </summary>
	/// <value>The using ammo.</value>
	public Critical usingAmmo { get {
			// An emptied bin is dropped so the next bin can be chosen below.
			if (_usingAmmo != null && _usingAmmo.ammoRounds <= 0) {
				_usingAmmo = null;
			}
			if (blueprint.canSometimesUseAmmo == true) {
				if (blueprint.ammoTypesUsed != null) {
					// _ammoAlreadyFetched stays false while a bin is found, so each time the
					// current bin empties the variant is rescanned; e.g. bins A(10) and B(5): A is
					// used, then B, then nothing.
					if ((_ammoAlreadyFetched == false) && _usingAmmo == null) {
						_ammoBins = new List<Critical> ();
						// Bins are gathered in ammoTypesUsed order, skipping this item and empty
						// bins; the first found becomes current.
						foreach (CriticalBlueprint cbr in blueprint.ammoTypesUsed) {
							foreach (Critical c in ownerVariant.criticals) {
								if (c != this && c.blueprint == cbr && c.ammoRounds > 0) {
									_ammoBins.Add (c);
								}
							}
						}
						if (_ammoBins.Count > 0) {
							_usingAmmo = _ammoBins [0];
						}
					}

				} else {
					if (_usingAmmo != null) {
						_usingAmmo = null;
					}
				}
			} else {
				if (_usingAmmo != null) {
					_usingAmmo = null;
				}
			}
			// Once a read finds no bin, no further scans happen; weapons whose blueprint lists no
			// ammo types are then marked unlimited.
			if (_usingAmmo == null) {
				if (_ammoAlreadyFetched == false) {
					_ammoAlreadyFetched = true;
					if (blueprint.ammoTypesUsed == null) {
						if (_unlimitedAmmo != true) {
							_unlimitedAmmo = true;
						}
					}
				}
			}

			return _usingAmmo;
		} }

	/// <summary>
	/// For a gyro on a variant with an engine, looks up the engine's rating row and writes the
	/// column for the gyro family through the weight setter.
	/// </summary>
	public void UpdateGyroWeight(){
		if (ownerVariant != null) {
			switch (blueprint.specificType) {
			case CriticalBlueprint.SpecificType.Gyro :
				if (ownerVariant.engine != null) {
					EnginesReader.Row truerow	 = Main.engines.Find_Rate (ownerVariant.engine.engineRate);
					// No row for the rating, or an unlisted family, leaves the gyro weight
					// unchanged.
					if (truerow != null) {
						switch (blueprint.gyroFamily) {
						case CriticalBlueprint.GyroFamily.Std:
							weight = truerow.Gyro;
							break;
						case CriticalBlueprint.GyroFamily.Comp:
							weight = truerow.CompactGyro;
							break;
						case CriticalBlueprint.GyroFamily.XL:
							weight = truerow.XLGyro;	
							break;
						case CriticalBlueprint.GyroFamily.HDuty:
							weight = truerow.HDGyro;	
							break;
						}
					}
				}
				break;
			}

			// Engine speed is refreshed for any item type with an owning variant that a mech is
			// using.
			if (ownerVariant.mechUser != null) {
				ownerVariant.mechUser.UpdateEngineSpeed ();
			}
		}


	}
	/// <summary>
	/// Stored in customInt1 for engines only; other types read 0 and ignore writes.
	/// </summary>
	public int engineRate {
		get {
			if (blueprint.specificType == CriticalBlueprint.SpecificType.Engine) {
				return customInt1;
			} else {
				return 0;
			}
		} set {
			if (blueprint.specificType == CriticalBlueprint.SpecificType.Engine) {
				bool valUdate = false;

				// The weight is recomputed only for a new rating that exists in the engines table
				// and a listed family; otherwise customFloat2 keeps its old value.
				if (value != customInt1) {
					EnginesReader.Row truerow = Main.engines.Find_Rate (value);
					if (truerow != null) {
						switch (blueprint.engineFamily) {
						case CriticalBlueprint.EngineFamily.Std:
							customFloat2 = truerow.Std;
							valUdate = true;
							break;
						case CriticalBlueprint.EngineFamily.XL:
							customFloat2 = truerow.XL;
							valUdate = true;
							break;
						case CriticalBlueprint.EngineFamily.Cell:
							customFloat2 = truerow.Cell;
							valUdate = true;
							break;
						case CriticalBlueprint.EngineFamily.Light:
							customFloat2 = truerow.Light;
							valUdate = true;
							break;
						case CriticalBlueprint.EngineFamily.Comp:
							customFloat2 = truerow.Compact;
							valUdate = true;
							break;
						case CriticalBlueprint.EngineFamily.ICE:
							customFloat2 = truerow.ICE;
							valUdate = true;
							break;
						case CriticalBlueprint.EngineFamily.Fis:
							customFloat2 = truerow.Fission;
							valUdate = true;
							break;
						case CriticalBlueprint.EngineFamily.XXL:
							customFloat2 = truerow.XXL;
							valUdate = true;
							break;
						}
					}
				}
				// The rating is stored even when no table row was found.
				customInt1 = value;
				// Gyro weight and heat sink layout are rebuilt only when a new weight was taken
				// from the table.
				if (valUdate && ownerVariant != null) {
					if (ownerVariant.gyro != null) {
						ownerVariant.gyro.UpdateGyroWeight ();
					}
					EngineHeatsinks_Setup (ownerVariant);
				}
			}
		}
	}
	/// <summary>
	/// Stored in customFlag1 for heat sinks only; clearing it also clears engineStoredHeatsink, so
	/// a sink is never stored without being an engine heat sink.
	/// </summary>
	public bool engineHeatsink{
		get {
			if (blueprint.specificType == CriticalBlueprint.SpecificType.HeatSink) {
				return customFlag1;
			} else {
				return false;
			}
		}
		set {
			if (blueprint.specificType == CriticalBlueprint.SpecificType.HeatSink) {
				if (value == false) {
					engineStoredHeatsink = false;
				}
				customFlag1 = value;
			}
		}
	}
	/// <summary>
	/// Stored in customFlag2 for heat sinks only; setting it true also marks the sink as an engine
	/// heat sink and moves it to TorsoC.
	/// </summary>
	public bool engineStoredHeatsink{
		get {
			if (blueprint.specificType == CriticalBlueprint.SpecificType.HeatSink) {
				return customFlag2;
			} else {
				return false;
			}
		}
		set {
			if (blueprint.specificType == CriticalBlueprint.SpecificType.HeatSink) {
				if (value == true) {
					engineHeatsink = true;
					if (mechPart != MechPart.TorsoC) {
						mechPart = MechPart.TorsoC;
						// The old diagram entries are removed and TorsoC rearranged; customFlag2
						// is written only afterwards, so ArrangeCriticals still sees the previous
						// stored state.
						if (mechLab != null && mechLab.diagram != null) {
							if (mechLab.diagram.subject == ownerVariant && ownerVariant != null) {
								LinkedList<MainUI.CriticalLabItem> deletionList = null;
								foreach (MainUI.CriticalLabItem ci in mechLab.diagram.items) {
									if (ci.critical == this) {									
										if (deletionList == null) {
											deletionList = new LinkedList<MainUI.CriticalLabItem> ();
										}
										deletionList.AddLast (ci);
									}
								}
								if (deletionList != null) {
									foreach (MainUI.CriticalLabItem ig in deletionList) {
										mechLab.diagram.items.Remove (ig);
										ig.main.gameObject.AddComponent<MechlabItemRemoval> ();
									}
								}
								mechLab.diagram.ArrangeCriticals (mechPart, this); 
							}
						}
					}
				}
				customFlag2 = value;
			}
		}
	}
	/// <summary>
	/// True for engine heat sinks left outside the engine, as set up when the engine rating covers
	/// fewer sinks than the engine comes with.
	/// </summary>
	public bool foulEngineHeatSink{get{ return (engineHeatsink && !engineStoredHeatsink); }}
	/// <summary>
	/// Stored in customFlag3; reading it clears the flag when the sink is an engine heat sink, and
	/// writing is ignored while engineHeatsink is true.
	/// </summary>
	public bool extraEngineHeatsink{
		get {
			if (engineHeatsink) {
				if (customFlag3 == true) {
					customFlag3 = false; //Extra heatsinks should never have an engine heatsink flagged. Must nullify.
				}
			}
			return customFlag3;
		}
		set {
			if (engineHeatsink == false && value != customFlag3){
				customFlag3 = value;
			}
		}
	}

	/// <summary> Calculate how many heatsinks must be placed external to the engine abiding by the current engine rating. </summary>
	/// <returns>The heatsinks max.</returns>
	/// <param name="rate">Rate.</param>
	/// <param name="comesWithEngine">Comes with engine.</param>
	public static int EngineHeatsinksMax(int rate, int comesWithEngine = 10){
		int rerate = 0;

		if (rate < 250) {
			rerate = -(comesWithEngine - Mathf.FloorToInt (rate / 25f));
		} else {

			rerate = Mathf.FloorToInt (rate / 25f) - comesWithEngine;
		}

		return comesWithEngine + rerate;
	}
	/// <summary>
	/// Rebuilds engine heat sinks: extra engine sinks are cleared and detached, existing engine
	/// sinks are reused first, and new sinks are added to TorsoC without a space check.
	/// </summary>
	public static void EngineHeatsinks_SetupInternal(Variant v){
		if (v != null) {
			if (v.engine != null) {
				LinkedList<Critical> heatDestroy = null;
				foreach (Critical ci in v.criticals){
					// Flags are cleared while enumerating, but detaching changes v.criticals, so
					// it happens in the second loop.
					if (ci.extraEngineHeatsink) {
						if (heatDestroy == null){
							heatDestroy = new LinkedList<Critical> ();
						}
						heatDestroy.AddLast (ci);
						ci.extraEngineHeatsink = false;
					}
				}
				if (heatDestroy != null) {
					foreach (Critical ag in heatDestroy) {
						ag.owner = null;
					}
				}
				LinkedList<Critical> remaining = null;
				foreach (Critical ci in v.criticals){
					if (ci.engineHeatsink) {
						if (remaining == null){
							remaining = new LinkedList<Critical> ();
						}
						remaining.AddLast(ci);
					}
				}
				int particularHeatsinkCount = v.engine.blueprint.engineHeatsinkCount;

				int heatsinksMax = EngineHeatsinksMax (v.engine.engineRate, particularHeatsinkCount);
				// The heat sink type follows the first heat sink already fitted; with none, a
				// vault entry is chosen by chassis.
				CriticalBlueprint heatSinkInUse = CurrentHeatsinkType (v);
				if (heatSinkInUse == null) { 
					switch (v.chassis) {
					case Mech.Chassis.Madcat:
					case Mech.Chassis.Puma:
					case Mech.Chassis.Shadowcat:
					case Mech.Chassis.Supernova:
					case Mech.Chassis.Thor:
					case Mech.Chassis.Vulture:
						heatSinkInUse = Main.vault.GetFromID (502);
						break;
					default :
						heatSinkInUse = Main.vault.GetFromID (500);
						break;
					}
				}
				if (heatSinkInUse != null) {
					int heatsinksIntoStore = particularHeatsinkCount;
					// When the rating supports fewer sinks than the engine has, the difference
					// stays as unstored engine sinks; e.g. 10 sinks at rate 200 gives max 8, so 2
					// unstored and 8 stored.
					if (heatsinksMax < particularHeatsinkCount) {
						heatsinksIntoStore = Mathf.Abs (heatsinksMax);
						for (int i = 0; i < particularHeatsinkCount - heatsinksIntoStore; i++) {
							Critical cr = null;
							if (remaining != null) {
								if (remaining.Count > 0) {
									cr = remaining.First.Value;
								}
								if (cr != null) {
									remaining.Remove (cr);
								}
							}
							if (cr == null) {
								cr = Add (v, heatSinkInUse, MechPart.TorsoC, false);
							}
							cr.engineHeatsink = true;
							cr.engineStoredHeatsink = false;
						}
					}
					// With max at or above the engine count, every one of the engine's sinks is
					// stored; engine sinks beyond that count keep their current flags.
					for (int i = 0; i < heatsinksIntoStore; i++) {
						Critical cr = null;
						if (remaining != null) {
							if (remaining.Count > 0) {
								cr = remaining.First.Value;
							}
							if (cr != null) {
								remaining.Remove (cr);
							}
						}
						if (cr == null) {
							cr = Add (v, heatSinkInUse, MechPart.TorsoC, false);
						}
						cr.engineStoredHeatsink = true;
					}
				}
			}
		}
	}
	/// <summary>
	/// Null-guarded entry point used by the owner and engineRate setters.
	/// </summary>
	public static void EngineHeatsinks_Setup(Variant m){
		if (m != null) {
			EngineHeatsinks_SetupInternal (m);
		}
	}
	/// <summary>
	/// The blueprint of the first heat sink in list order, or null when the variant is null or has
	/// none.
	/// </summary>
	public static CriticalBlueprint CurrentHeatsinkType(Variant m){
		CriticalBlueprint cb = null;
		if (m != null){
			foreach (Critical c in m.criticals){
				if (c.blueprint.specificType == CriticalBlueprint.SpecificType.HeatSink){
					cb = c.blueprint;
					break;
				}
			}
		}
		return cb;
	}

	/// <summary> Is a particular critical blueprint allowed? Check this variant against this critical type to see if it can be added. 
	/// <para> An example check would be: Gyro if there already is a gyro, then it'd return <tt>FALSE</tt> .</para></summary>
	/// <returns><c>true</c> if this bp not exist in the specified m variant m; otherwise, <c>false</c>.</returns>
	/// <param name="m">M.</param>
	/// <param name="bp">Bp.</param>
	public static bool CriticalAllowed(Variant m, CriticalBlueprint bp, MechPart part = MechPart.None) {
		bool result = true;
		if (m != null) {
			switch (bp.specificType) {
			case CriticalBlueprint.SpecificType.HeatSink :
				CriticalBlueprint current = CurrentHeatsinkType (m);
				if (current != null) {
					bool heatsinksRetyped = false;
					bool onlyEngineHeatsinks = true;
					LinkedList<Critical> engineHeatsinks = null;
					// If every fitted heat sink is an engine heat sink, all of them take the
					// requested blueprint and the new type is allowed; e.g. engine sinks of type A
					// become B when B is added.
					foreach (Critical ig in m.criticals){
						if (ig.blueprint.specificType == CriticalBlueprint.SpecificType.HeatSink){
							if (!ig.engineHeatsink){
								onlyEngineHeatsinks = false;
							} else {
								if (engineHeatsinks == null){
									engineHeatsinks = new LinkedList<Critical> ();
								}
								engineHeatsinks.AddLast(ig);
							}
						}
					}
					if (onlyEngineHeatsinks == true && engineHeatsinks != null){
						foreach (Critical ji in engineHeatsinks){
							ji.blueprint = bp;
							if (heatsinksRetyped != true){
								heatsinksRetyped = true;
							}
						}
						heatsinksRetyped = true;
					}
					// With any free-standing heat sink fitted, only the current type is allowed.
					if (bp != current && heatsinksRetyped != true) {
						result = false;
					}
				}
				break;
			// Only one gyro per variant.
			case CriticalBlueprint.SpecificType.Gyro :
				if (m != null) {
					if (m.gyro != null) {
						result = false;
					}
				}
				break;
			// An actuator is refused when the same blueprint already sits in exactly the same
			// mechPart value.
			case CriticalBlueprint.SpecificType.Actuator:
				bool toggled = false;
				foreach (Critical ci in m.criticals){
					if (ci.blueprint.specificType == CriticalBlueprint.SpecificType.Actuator){
						if (ci.mechPart == part){
							if (ci.blueprint == bp) {
								toggled = true;
								break;
							}
						}

					}
				}
				if (toggled) {
					result = false;
				} else {
					result = true;
				}
				break;
			}
		} else {
			result = false;
		}
		return result;
	}

	/// <summary>
	/// Places at most one piece per part per call tree: TorsoC, then Head, TorsoL and ArmL, TorsoR
	/// and ArmR, LegL, LegR, so one pass from TorsoC places up to 8 pieces.
	/// </summary>
	public static Critical CriticalDistribute (LinkedList<CriticalBlueprint> criticalBundle, Variant v, MechPart startPart){
		Critical result = null;
		if (criticalBundle != null && v != null) {
			if (criticalBundle.Count > 0){
				CriticalBlueprint cbr = criticalBundle.First.Value;
				// Add runs with its default space check, and the piece is removed from the list
				// only on success, so a refused piece is retried at the next part.
				Critical c = Add(v, cbr, startPart);
				if (c != null) {
					result = c;
					criticalBundle.RemoveFirst();
				}
				// Recursive calls share the same list, so later parts see what earlier ones
				// consumed; their results are discarded and only this level's is returned.
				if (criticalBundle.Count > 0) {
					switch (startPart){
					case MechPart.TorsoC :
						CriticalDistribute(criticalBundle, v, MechPart.Head);
						CriticalDistribute(criticalBundle, v, MechPart.TorsoL);
						CriticalDistribute(criticalBundle, v, MechPart.TorsoR);
						CriticalDistribute(criticalBundle, v, MechPart.LegL);
						CriticalDistribute(criticalBundle, v, MechPart.LegR);
						break;
					case MechPart.TorsoL :
						CriticalDistribute(criticalBundle, v, MechPart.ArmL);
						break;
					case MechPart.TorsoR : 
						CriticalDistribute(criticalBundle, v, MechPart.ArmR);
						break;
					}
				}
			}
		}
		return result;
	}
	/// <summary> Create a plausible weapon for the defined variant. </summary>
	/// <param name="v">V.</param>
	/// <param name="part">Part.</param>
	public static void QuickRandomWeapon(Variant v, MechPart part){
		if (v != null) {
			Dictionary <int, KeyValuePair<int, CriticalBlueprint>> weaponChoices = new Dictionary<int, KeyValuePair<int, CriticalBlueprint>> ();

			int counter = 0;
			Critical add = null;

			foreach (KeyValuePair<int, CriticalBlueprint> entry in Main.vault.stockpile) {
				switch (entry.Value.specificType){
				case CriticalBlueprint.SpecificType.Laser :
				case CriticalBlueprint.SpecificType.ParticleCannon :
				case CriticalBlueprint.SpecificType.GaussCannon :
				case CriticalBlueprint.SpecificType.MissileLauncher :
					weaponChoices.Add (counter, entry);
					counter++;
					break;
				}
			}

			// Random.Range with ints excludes the upper bound, so the index is always a valid key
			// from 0 to count - 1.
			counter = Random.Range (0, weaponChoices.Count);
			KeyValuePair<int, CriticalBlueprint> choice = weaponChoices [counter];

			Critical.Add (v, Main.vault.stockpile [choice.Key], part, false);
			// Weapons that use ammo also get three bins of their first listed ammo type in the
			// same part.
			if (choice.Value.canSometimesUseAmmo && choice.Value.ammoTypesUsed != null && choice.Value.ammoTypesUsed.Count > 0) {
				Critical.Add (v, choice.Value.ammoTypesUsed.First.Value, part, false);
				Critical.Add (v, choice.Value.ammoTypesUsed.First.Value, part, false);
				Critical.Add (v, choice.Value.ammoTypesUsed.First.Value, part, false);
			}
		}
	}
	/// <summary>
	/// Returns the new critical or null when placement, space or rules refuse it; blueprint,
	/// mechPart and owner are set in that order because the owner setter reads the first two.
	/// </summary>
	public static Critical Add(Variant v, CriticalBlueprint bp, MechPart part = MechPart.AutoFixed, bool spaceCheck = true) {
		Critical result = null;
		if (v != null && bp != null) {
			// Fixed and semi-fixed blueprints ignore the requested part and are placed by their
			// per-part slot counts.
			switch (bp.placementType) {
			case CriticalBlueprint.PlacementType.Fixed:
			case CriticalBlueprint.PlacementType.SemiFixed:
				part = MechPart.AutoFixed;
				break;
			}
			switch (bp.specificType){
			case CriticalBlueprint.SpecificType.ModularInternal :
			case CriticalBlueprint.SpecificType.ModularArmor:
				LinkedList<Critical> deletion = null;
				int crtCount = 0;
				// Modular items of the same type but another blueprint are detached, so a variant
				// keeps one modular blueprint per type.
				foreach (Critical c in v.criticals) {
					if (c.blueprint.specificType == bp.specificType) {
						if (c.blueprint == bp) {
							if (bp.isSplitModularCustomizable) {
								crtCount++;
							}
						} else {
							if (deletion == null) {
								deletion = new LinkedList<Critical> ();
							}
							deletion.AddLast (c);
						}
					}
				}
				if (deletion != null) {
					foreach (Critical c in deletion) {
						c.owner = null;
					}
				} else {
					// With nothing replaced, adding stops once critsAny pieces of this blueprint
					// are present.
					if (crtCount != 0) {
						if (crtCount >= bp.critsAny) {
							return result;
						}
					}
				}

				break;
			case CriticalBlueprint.SpecificType.HeatSink :
				switch (part){
				case MechPart.TorsoC:
				case MechPart.TorsoL:
				case MechPart.TorsoR:
					// Free heat sinks in a torso skip the space check while the variant reports
					// extra engine heat sink space.
					if (bp.placementType == CriticalBlueprint.PlacementType.Free) {
						if (v.extraEngineHeatSinkSpaceAvailable > 0) {
							spaceCheck = false;
						}
					}
					break;
				}
				break;
			}
			switch (bp.placementType) {
			case CriticalBlueprint.PlacementType.Free:
				// A free blueprint needs a concrete part; AutoFixed yields null.
				if (part != MechPart.AutoFixed) {
					int criticalsNeeded = bp.CriticalsNeeded (part, v);
					if (bp.isSplitModularCustomizable) {
						criticalsNeeded = Mathf.Min (bp.critsAny, 1);
					}
					// Reads as (spaceCheck and fits) or no spaceCheck; a split modular piece needs
					// at most one slot.
					if (spaceCheck && criticalsNeeded <= AvailableCriticalSpace (v, part)  || !spaceCheck) {
						bool valid = true;
						if (valid == true) {
							switch (bp.criticalType) {
							case CriticalBlueprint.CriticalType.Weapon:
								// Weapons are never placed in either leg.
								if ((part & MechPart.LegR) != 0) {
									valid = false;
								} else if ((part & MechPart.LegL) != 0) {
									valid = false;
								}
								break;

							}
						}
						if (CriticalAllowed (v, bp, part) && valid) {
							result = new Critical ();
							result.blueprint = bp;
							result.mechPart = part;
							result.owner = v;
						}
					}
				}
				break;
			case CriticalBlueprint.PlacementType.Fixed:
			case CriticalBlueprint.PlacementType.SemiFixed:

				bool valid_ = true;
				// pt starts as AutoFixed, so the stored part keeps that bit; e.g. slots in CT and
				// LT give 256 | 4 | 2 = 262.
				MechPart pt = part;
				// Each part the blueprint uses must have room, checked in a fixed order; the first
				// failure stops further checks, and spaceCheck is not consulted here.
				if (bp.critsCT > 0) {
					valid_ = CanStoreCriticals (v, bp, MechPart.TorsoC);
					if (valid_) {
						pt |= MechPart.TorsoC;
					}
				}
				if (bp.critsLT > 0 && valid_) {
					valid_ = CanStoreCriticals (v, bp, MechPart.TorsoL);
					if (valid_) {
						pt |= MechPart.TorsoL;
					}
				}
				if (bp.critsRT > 0 && valid_) {
					valid_ = CanStoreCriticals (v, bp, MechPart.TorsoR);
					if (valid_) {
						pt |= MechPart.TorsoR;
					}
				}
				if (bp.critsLA > 0 && valid_) {
					valid_ = CanStoreCriticals (v, bp, MechPart.ArmL);
					if (valid_) {
						pt |= MechPart.ArmL;
					}
				}
				if (bp.critsRA > 0 && valid_) {
					valid_ = CanStoreCriticals (v, bp, MechPart.ArmR);
					if (valid_) {
						pt |= MechPart.ArmR;
					}
				}
				if (bp.critsHd > 0 && valid_) {
					valid_ = CanStoreCriticals (v, bp, MechPart.Head);
					if (valid_) {
						pt |= MechPart.Head;
					}
				}
				if (bp.critsLL > 0 && valid_) {
					valid_ = CanStoreCriticals (v, bp, MechPart.LegL);
					if (valid_) {
						pt |= MechPart.LegL;
					}
				}
				if (bp.critsRL > 0 && valid_) {
					valid_ = CanStoreCriticals (v, bp, MechPart.LegR);
					if (valid_) {
						pt |= MechPart.LegR;
					}
				}
				if (valid_) {
					switch (bp.criticalType) {
					case CriticalBlueprint.CriticalType.Weapon:
						// A fixed weapon touching either leg is refused.
						if ((pt & MechPart.LegL) != 0 || (pt & MechPart.LegR) != 0) {
							valid_ = false;
						}

						break;

					}
				}
				if (valid_ && CriticalAllowed (v, bp, pt)) {
					result = new Critical ();
					result.blueprint = bp;
					result.mechPart = pt;
					result.owner = v;
				}
				break;
			}
		}
		return result;
	}
	/// <summary>
	/// True when the blueprint's slot need for the part fits the free slots; false for a null
	/// variant or blueprint.
	/// </summary>
	public static bool CanStoreCriticals(Variant m, CriticalBlueprint bp, MechPart part){
		bool result = false;
		int criticalsAvail = AvailableCriticalSpace (m, part);
		if (m != null && bp != null){
			result = ((bp.CriticalsNeeded(part, m)) <= criticalsAvail);
		}
		return result;
	}
	/// <summary>
	/// Starts from the part's default capacity and subtracts every item whose mechPart shares a bit
	/// with it; engine-stored and extra engine heat sinks are skipped, and split modular pieces
	/// count at most 1. E.g. TorsoL with items needing 3 and 2 leaves 7.
	/// </summary>
	public static int AvailableCriticalSpace(Variant m, MechPart part){
		int result = 0;
		// AutoFixed or a null variant gives 0.
		if (m != null && part != MechPart.AutoFixed){
			result = DefaultCriticalSpace(part);
			foreach (Critical cr in m.criticals){
				if ((cr.mechPart & part) != 0) {
					if (cr.engineStoredHeatsink != true && cr.extraEngineHeatsink != true) {
						if (cr.blueprint.isSplitModularCustomizable != true) {
							result -= cr.blueprint.CriticalsNeeded (part, m);
						} else {
							result -= Mathf.Min (1, cr.blueprint.CriticalsNeeded (part, m));
						}
					}
				}
			}
		}
		return result;
	}
	/// <summary>
	/// Torsos and arms hold 12 slots; Head, legs, None and any combined flag value get 6.
	/// </summary>
	public static int DefaultCriticalSpace(MechPart p){
		switch (p) {
		case MechPart.TorsoL :
		case MechPart.TorsoC :
		case MechPart.TorsoR :
		case MechPart.ArmL :
		case MechPart.ArmR :
			return 12;

		}
		return 6;
	}

	/// <summary> Implicitly convert <tt>Critical</tt> into a nullable template only containing what is required to load from file @ <tt>Main.edWarrior</tt>. Can be a little dangerous if not verified as a possible candidate for instancing. </summary>
	/// <param name="c">C.</param>
	public static implicit operator CriticalMini(Critical c){
		if (c != null){
			return (new CriticalMini{id = c.blueprint.id, mechPart =(int)c.mechPart, customFlag1 = c.customFlag1, customFlag2 = c.customFlag2, customFlag3 = c.customFlag3, customInt1 = c.customInt1, customFloat1 = c.customFloat1, customFloat2 = c.customFloat2});	
		}
		return null;
	}
}
