/*
 * Holds one mech loadout: its chassis and definition, a linked list of critical components,
 * per-location armor points with damage, and per-part internal structure. The constructor seeds
 * internals from the chassis tonnage and, unless told not to, adds a standard set of criticals and
 * eight tons of armor spread across locations. Armor points live in the armor dictionary, where
 * the None key is the unassigned reserve. armorTons converts tons to points and grows or drains
 * that reserve, AutoDistributeArmorPoints moves the reserve into locations, and AddArmor_Damage
 * records hits and rolls two dice for critical hits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Variant {
	//Mech State
	private Mech _mechUser;
	//Chassis
	public ZMechDFN	mechDefinition;
	public Mech.Chassis chassis;

	//Life spport - can be dead or alive.
	private Critical _lifeSupport;

	//Bap - can be null or err non-null.
	private Critical _activeProbe;
	
	//Engine
	private Critical _engine;
	
	//Gyro
	public Critical gyro;
	
	//Masc
	public Critical masc;

	//Weapons - can be null.
	private Dictionary<int, Weapon> _weapons;
	private Weapon _currentWeapon;

	//Tonnage
	private int _tonnage;
	private bool _tonnageSet = false;

	//Armor tons
	private float _armorTons = 0.0f;

	//Armor point distribution (Avalaible/damage)
	private Dictionary<Critical.ArmorPointLocation, FloatPair> _armor;
	
	//Internal distribution 
	private Dictionary<Critical.MechPart, IntergerPair> _internals;
	
	//Criticals!
	private LinkedList<Critical> _criticals;

	//Initialization
	public Variant (Mech.Chassis chas, bool autoVitalCriticals = true) {
		//Set chassis
		chassis = chas;
		// tonnage, read just below for the internals, is derived lazily from this definition; with
		// no definition it reads 0 and the internals are computed from zero tons.
		mechDefinition = Mech.GetMechDFN (chassis);

		//Internals
		SetInternals_Total(Critical.MechPart.Head, Mech.Internals_Defaults(tonnage, Critical.MechPart.Head));
		SetInternals_Total(Critical.MechPart.TorsoC, Mech.Internals_Defaults(tonnage, Critical.MechPart.TorsoC));
		SetInternals_Total(Critical.MechPart.TorsoL, Mech.Internals_Defaults(tonnage, Critical.MechPart.TorsoL));
		SetInternals_Total(Critical.MechPart.TorsoR, Mech.Internals_Defaults(tonnage, Critical.MechPart.TorsoR));
		SetInternals_Total(Critical.MechPart.ArmL, Mech.Internals_Defaults(tonnage, Critical.MechPart.ArmL));
		SetInternals_Total(Critical.MechPart.ArmR, Mech.Internals_Defaults(tonnage, Critical.MechPart.ArmR));
		SetInternals_Total(Critical.MechPart.LegL, Mech.Internals_Defaults(tonnage, Critical.MechPart.LegL));
		SetInternals_Total(Critical.MechPart.LegR, Mech.Internals_Defaults(tonnage, Critical.MechPart.LegR));

		//Vital critical component init - only add these when "spawned", so when it's a mech loaded from a variant. (from optional var).
		if (autoVitalCriticals) {
			Critical.Add (this, Main.vault.GetFromID (513), Critical.MechPart.AutoFixed, true);
			Critical.Add (this, Main.vault.GetFromID (507), Critical.MechPart.AutoFixed, true);
			
			//Engne time! it's balanced.
			engine.engineRate = 250;
			
			//Adds all standard criticals, except 528 and 529.
			for (int i = 522; i < 538; i++) {
				// i runs from 522 to 537, so fourteen IDs are added.
				switch(i) {
				case 528:
					break;
				case 529:
					break;
				default: //the rest we add.
					if (i <= 537) {
						Critical.Add (this, Main.vault.GetFromID (i), Critical.MechPart.AutoFixed, true);
					}
					break;
				}
			}
		
			Critical.Add (this, Main.vault.GetFromID (517), Critical.MechPart.AutoFixed, true);
			Critical.Add (this, Main.vault.GetFromID (518), Critical.MechPart.AutoFixed, true);
			Critical.Add (this, Main.vault.GetFromID (519), Critical.MechPart.AutoFixed, true);
		
			Critical.AddModular (Main.vault.GetFromID (602), this);
		
			//Armor Time! balance time!
			armorTons = 8.0f;
			
			// The armorTons assignment above only takes effect if a critical added so far has a
			// ModularArmor blueprint. Otherwise the setter stores nothing, and this call
			// distributes a reserve of zero.
			AutoDistributeArmorPoints ();
		}
	}
	
	
	public Mech mechUser {
		get {
			return _mechUser;
		}
		// Binds only once: after the first non-null mech, later assignments, including null, are
		// ignored.
		set {
			if (value != _mechUser) {
				if (_mechUser == null) {
					_mechUser = value;
				}
			}
		}
	}
	
	
	/* 													*/
	/* Weight related checks			------		    */
	/* 													*/
	public float mechWeight {
		get {
			if(mechDefinition != null) {
				return mechDefinition.max_mass;
			}
			Debug.LogError("ERROR: Attempting to get mech tonnage without assiging a mech definition.");
			return 0.0f;
		}
	}
	public int maxAllowedJumpJets {
		// Engine rating divided by mech weight, floored: a 250 rating on 50 tons allows 5, and no
		// engine allows none.
		get { return (engine != null)? (Mathf.FloorToInt(engine.engineRate / mechWeight)) : 0; }
	}
	public int jumpjetCount {
		get {
			int count = 0;
			foreach(Critical c in criticals) {
				if(c.blueprint.specificType == CriticalBlueprint.SpecificType.JumpJet && c.functional) {
					count++;
				}
			}
			return count;
		}
	}
	
	
	
	/* 						*/
	/* Specific Components	*/
	/* 						*/
	public Critical lifeSupport {
		// The cached component is dropped when it reports a different owner variant, and the list
		// is rescanned for the first LifeSupport critical. If none is found, null is returned and
		// the scan repeats on the next read.
		get {
			if (_lifeSupport != null) {
				if (_lifeSupport.ownerVariant != this) {
					_lifeSupport = null;
				}
			}
			if (_lifeSupport == null) {
				foreach (Critical c in criticals) {
					if (c.blueprint.specificType == CriticalBlueprint.SpecificType.LifeSupport) {
						_lifeSupport = c;
						break;
					}
				}
			}
			return _lifeSupport;
		}
		set {
			if (_lifeSupport != value) {
				_lifeSupport = value;
			}
		}
	}
	/// <summary>
	/// Uses the same cache-and-rescan as lifeSupport, for the first BAP critical, and has no
	/// setter.
	/// </summary>
	public Critical activeProbe {
		get {
			if (_activeProbe != null) {
				if (_activeProbe.ownerVariant != this) {
					_activeProbe = null;
				}
			}
			if (_activeProbe == null) {
				foreach (Critical c in criticals) {
					if (c.blueprint.specificType == CriticalBlueprint.SpecificType.BAP) {
						_activeProbe = c;
						break;
					}
				}
			}
			return _activeProbe;
		}
	}
	public Critical engine {
		get {
			return _engine;
		}
		set {
			if (_engine != value) {
				_engine = value;
			}
		}
	}
	
	/* 													*/
	/* Critical Components - utility querying 			*/
	/* 													*/
	
	//Returns amount of criticals not free inside their appropriate respective armors.
	public int armorCriticalCount {
		get {
			int count = 0;
			foreach (Critical crit in criticals) {
				// Sums each critical's own criticals count, whereas totalCriticalSpace asks each
				// blueprint how many slots it needs.
				count += crit.criticals;
			}
			return count;
		}
	}
	
	//Returns total critical space minus non-free critical allocated spaces. 
	public int totalCriticalSpace {
		// Starts from the default slot count of all eight parts and subtracts what each critical
		// occupies. Heat sinks stored in the engine take no slot, and split modular items are
		// charged at most one slot: one needing 7 subtracts 1, and one needing 0 subtracts 0. The
		// result goes negative when the loadout overfills.
		get {
			int vacancy = 
				Critical.DefaultCriticalSpace (Critical.MechPart.Head) +
					Critical.DefaultCriticalSpace (Critical.MechPart.TorsoC) +
					Critical.DefaultCriticalSpace (Critical.MechPart.TorsoL) +
					Critical.DefaultCriticalSpace (Critical.MechPart.TorsoR) +
					Critical.DefaultCriticalSpace (Critical.MechPart.ArmL) +
					Critical.DefaultCriticalSpace (Critical.MechPart.ArmR) +
					Critical.DefaultCriticalSpace (Critical.MechPart.LegL) +
					Critical.DefaultCriticalSpace (Critical.MechPart.LegR);
			foreach (Critical c in criticals) {
				if (!c.engineStoredHeatsink) {
          if (!c.blueprint.isSplitModularCustomizable) {
					  vacancy -= c.blueprint.CriticalsNeeded(c.mechPart, this);
          }
          else {
            vacancy -= Mathf.Min(1, c.blueprint.CriticalsNeeded(c.mechPart, this));
          }
				}
			}
			return vacancy;
		}
	}
	
	public int extraEngineHeatSinkSpaceAvailable {
		get {
			if (engine != null) {
				// Room is the engine's heat sink maximum minus those built into its blueprint, and
				// each heat sink flagged as an extra engine heat sink uses one more. The
				// decrements run only when room starts positive, so a zero or negative start is
				// returned unchanged.
				int space = Critical.EngineHeatsinksMax (engine.engineRate, engine.blueprint.engineHeatsinkCount) - engine.blueprint.engineHeatsinkCount;
				if (space > 0) {
					foreach (Critical crit in criticals) {
						if (crit.blueprint.specificType == CriticalBlueprint.SpecificType.HeatSink && crit.extraEngineHeatsink) { //for each, subtract 1 (if applicable)
							space--;
						}
					}
				}
				return space;
			}
			return 0;
		}
	}
	
	public Dictionary<int, Weapon>	weapons {
		get {
			if (_weapons == null) {
				_weapons = new Dictionary<int, Weapon> ();
			}
			return _weapons;
		}
	}
	public Weapon currentWeapon {
		get {
			if (_currentWeapon == null) {
				if (weapons != null && weapons.Count > 0) {
					// With nothing selected, defaults to the weapon stored under key 0 and keeps
					// it selected.
					_currentWeapon = weapons [0];
				}
			}
			return _currentWeapon;
		}
		set {
			_currentWeapon = value;
		}
	}

	public int tonnage {
		get {
			// Computed once from the definition and rounded to whole tons; while no definition is
			// set it returns 0 and is retried on the next read.
			if (!_tonnageSet) {
				if (mechDefinition != null) {
					_tonnage = Mathf.RoundToInt (Mech.TonnageFromDFN (chassis, mechDefinition));
					_tonnageSet = true;
				}
			}
			return _tonnage;
		}
	}

	/// <summary>
	/// Zeroes all eleven placed locations while keeping their recorded damage, then puts the whole
	/// armorPoints budget back into the None reserve.
	/// </summary>
	public void ResetArmorPoints () {
		SetArmor_Total (Critical.ArmorPointLocation.Head, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.TorsoC, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.TorsoC_B, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.TorsoL, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.TorsoL_B, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.TorsoR, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.TorsoR_B, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.ArmL, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.ArmR, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.LegL, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.LegR, 0.0f);
		SetArmor_Total (Critical.ArmorPointLocation.None, armorPoints);
	}	
	/// <summary>
	/// Hands out the reserve one point per location per pass, skipping the rear torso locations,
	/// until the reserve is empty or no location is below its cap; any leftover goes back to None.
	/// With 10 points and eight front locations under cap, the first pass gives each one point and
	/// the second gives one more to the first two visited.
	/// </summary>
	public void AutoDistributeArmorPoints () {
		ResetArmorPoints ();

		float points = GetArmor_Total (Critical.ArmorPointLocation.None);

		bool increased = true;
		while (true) {
			increased = false;
			foreach (KeyValuePair<Critical.ArmorPointLocation, FloatPair> p in armor) {
				switch (p.Key) {
				case Critical.ArmorPointLocation.None:
				case Critical.ArmorPointLocation.TorsoC_B:
				case Critical.ArmorPointLocation.TorsoL_B:
				case Critical.ArmorPointLocation.TorsoR_B:
					continue;
				}
				// The increment through p.Value lands in the stored pair, so the dictionary itself
				// is updated.
				if (points > 0 && MaxAllowedArmorPoints (p.Key) > p.Value.total) {
					p.Value.total++;
					points--;
					increased = true;
				}
			}
			if (!increased || points <= 0) {
				SetArmor_Total (Critical.ArmorPointLocation.None, points);
				break;
			}
		}
	}


	public int armorPoints {
		get {
			CriticalBlueprint type = CurrentArmorType ();
			if (type != null) {
				float multiplier = type.armorTonMultiplier;
				
				// Two points per ton scaled by the armor type, then floored: 8 tons at a
				// multiplier of 1.12 gives 17.92, so 17. With no armor critical there are no
				// points.
				return Mathf.FloorToInt (2 * armorTons * multiplier);
			}
			return 0;
		}
	}
	public float armorTons {
		get {
			return _armorTons;
		}
		set {
			// Negative and unchanged values are ignored, and so is any value while no armor type
			// is fitted, in which case armorTons keeps its old value.
			if (value != _armorTons && value>= 0.0f) {

				CriticalBlueprint type = CurrentArmorType();
				if (type != null) {
					float multiplier = type.armorTonMultiplier;

					// Raising tons adds only the point difference to the reserve and leaves placed
					// points alone: going from 8 to 9 tons at multiplier 1 adds 18 - 16 = 2.
					int newPointVal = Mathf.FloorToInt (2 * value * multiplier);
					int oldPointVal = Mathf.FloorToInt (2 * _armorTons * multiplier);
					if (value > _armorTons) {
						SetArmor_Total(Critical.ArmorPointLocation.None, GetArmor_Total(Critical.ArmorPointLocation.None) + (newPointVal - oldPointVal));
					} else { // Lower value
						// Lowering removes one point per location per pass. While the reserve,
						// read at the start of each pass, is positive, only None loses a point;
						// once it is empty, every location with points loses one. The loop ends
						// when toLower reaches zero or nothing is left, so the reserve is drained
						// before placed armor.
						int toLower = oldPointVal - newPointVal;
						while (toLower > 0) {
							float availableReservePoints = GetArmor_Total(Critical.ArmorPointLocation.None);
							bool didDescend = false;
							foreach (KeyValuePair<Critical.ArmorPointLocation, FloatPair> p in armor) {
								if((availableReservePoints > 0 && p.Key == Critical.ArmorPointLocation.None) || availableReservePoints <= 0) {
									if(toLower > 0 && p.Value.total > 0) {
										p.Value.total --;
										toLower--;
										didDescend = true;
									}
								}
							}
							if(!didDescend) {
								break;
							}
						}
					}

					_armorTons = value;


					// Keeps the mech lab's armor sliders in step when the lab and its armor UI
					// exist.
					if (MainUI.mainUI.mechLab != null) {
						if (MainUI.mainUI.mechLab.armorUI != null) {
							MainUI.mainUI.mechLab.armorUI.RefreshPointsSliders();
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the blueprint of the first ModularArmor critical in list order, or null, which
	/// disables all armor point math.
	/// </summary>
	public CriticalBlueprint CurrentArmorType () {
		foreach (Critical c in criticals) {
			if (c.blueprint.specificType == CriticalBlueprint.SpecificType.ModularArmor) {
				return c.blueprint;
			}
		}
		return null;
	}

	public Dictionary<Critical.ArmorPointLocation, FloatPair> armor {
		get {
			if (_armor == null) {
				_armor = new Dictionary<Critical.ArmorPointLocation, FloatPair>();
			}
			return _armor;
		}
	}
	public void SetArmor_Total (Critical.ArmorPointLocation part, float amount) {
		// An amount above the location's cap is dropped silently, with no change. An existing
		// location keeps its damage, and a new one starts undamaged.
		if (MaxAllowedArmorPoints(part) >= amount) {
			if (!armor.ContainsKey (part)) {
				armor.Add (part, new FloatPair(amount, 0.0f));
			} else {
				armor[part].Set (amount, armor[part].damage);
			}
		}
	}
	/// <summary>
	/// Reading a missing location inserts a zeroed entry, so reads grow the dictionary that
	/// distribution and serialization iterate over.
	/// </summary>
	public float GetArmor_Total (Critical.ArmorPointLocation part) {
		if (!armor.ContainsKey (part)) {
			armor.Add (part, new FloatPair(0.0f, 0.0f));
		}
		return armor[part].total;
	}
	public float GetDamage_Total (Critical.ArmorPointLocation part) {
		if (!armor.ContainsKey (part)) {
			armor.Add (part, new FloatPair(0.0f, 0.0f));
		}
		return armor[part].damage;
		
	}
	/// <summary>
	/// Unlike the getters, this does nothing for a location that is not yet present.
	/// </summary>
	public void SetArmor_Damage (Critical.ArmorPointLocation part, float amount) {
		if (armor.ContainsKey (part)) {
			armor[part].Set(armor[part].total, amount);
		}
	}
	/// <summary>
	/// Damage is added, then clamped to the range 0 to total, so negative amounts repair. Dice are
	/// rolled only when damage actually rose while armor was still intact, or when the location was
	/// already at or past its total. Example: total 10 and damage 9, a hit of 3 clamps to 10 and
	/// rolls, and since damage now equals total, the breached table below is used.
	/// </summary>
	public void AddArmor_Damage (Critical.ArmorPointLocation part, float amount) {
		if (armor.ContainsKey (part)) {
			FloatPair pair = armor [part];

			float previousDamage = pair.damage;

			pair.Set (pair.total, pair.damage + amount);
			pair.damage = Mathf.Clamp (pair.damage, 0.0f, pair.total);

			if ((pair.damage > previousDamage && previousDamage < pair.total) || previousDamage >= pair.total) {
				// With no bound mech, or outside networked play, the roll always happens; in
				// networked play only the local player's mech rolls.
				bool singleplayerOrMechLocalPlayer = true;

				if(mechUser != null) {
					if(Main.reader.networked) {
						singleplayerOrMechLocalPlayer = mechUser.networkedLocalPlayer;
					}
				}

				if(singleplayerOrMechLocalPlayer) {
					// Random.Range with integers excludes the upper bound, so each die is 1 to 6
					// and the sum runs from 2 to 12.
					int rand1 = UnityEngine.Random.Range(1, 7);
					int rand2 = UnityEngine.Random.Range(1, 7);
					// While armor remains, only a sum of 2, one chance in 36, causes a critical
					// hit. Once breached, 8 or 9 gives one hit, 10 or 11 gives two, and 12 gives
					// three or blows off an arm; 7 or less gives none.
					if(pair.damage < pair.total) {
						if(rand1 + rand2 == 2) {
							CriticalHit_Random(part, amount);
						}
					}
					else {
						switch(rand1 + rand2) {
						case 8: //1 crit
						case 9:
							CriticalHit_Random(part, amount);
							break;
							
						case 10:
						case 11: //2 crit
							CriticalHit_Random(part, amount);
							CriticalHit_Random(part, amount);
							break;
							
						case 12: //arm blows off, otherwise 3 crit
							switch(part) {
							case Critical.ArmorPointLocation.ArmL:
							case Critical.ArmorPointLocation.ArmR:
								// Blowing off an arm flags every critical whose part equals the
								// arm's part exactly, and no critical-hit rolls are made.
								foreach(Critical c in criticals) {
									if(c.mechPart == Critical.FromArmorLocation(part)) {
										c.blownOff = true;
									}
								}
								break;
							default: //3 crit
								CriticalHit_Random(part, amount);
								CriticalHit_Random(part, amount);
								CriticalHit_Random(part, amount);
								break;
							}
							break;
						}
					}
				}		
			}
		}
	}
	public void CriticalHit_Random (Critical.ArmorPointLocation part, float damage) {
		List<Critical> critsInThisSpot = null;
		foreach (Critical c in criticals) {
			// Candidates are functional criticals whose part flags share a bit with the location's
			// part. One is picked uniformly and takes the full damage as hits; with no candidate
			// nothing happens.
			if ((c.mechPart & Critical.FromArmorLocation (part)) != 0) {
				if(c.functional) {
					if(critsInThisSpot == null) {
						critsInThisSpot = new List<Critical>();
					}
					critsInThisSpot.Add(c);
				}
			}
		}
		if(critsInThisSpot != null) {
			Critical _c = critsInThisSpot[ UnityEngine.Random.Range(0, critsInThisSpot.Count) ];
			if(_c != null) {
				_c.hits += damage;
			}
		}
	}
	
	//Max for this bodypart
	public int MaxAllowedArmorPoints (Critical.ArmorPointLocation part) {
		// Caps are per location. None is unlimited, Head gets three times its internals, and every
		// other location twice the internals of its part, so a rear torso has its own cap equal to
		// the front one. Internals of 20 on the center torso allow 40 front and 40 rear.
		switch (part) {
		case Critical.ArmorPointLocation.None:
			return Int32.MaxValue;
		case Critical.ArmorPointLocation.Head:
			return GetInternals_Total (ArmorPointToMechpart (part)) * 3;
		default:
			return GetInternals_Total (ArmorPointToMechpart (part)) * 2;
		}
	}

	/// <summary>
	/// Rear torso locations map to the same part as the front one; None and any other unlisted
	/// location fall through to Head.
	/// </summary>
	public static Critical.MechPart ArmorPointToMechpart (Critical.ArmorPointLocation part) {
		switch (part) {
		case Critical.ArmorPointLocation.TorsoC:
		case Critical.ArmorPointLocation.TorsoC_B:
			return Critical.MechPart.TorsoC;
		case Critical.ArmorPointLocation.TorsoL:
		case Critical.ArmorPointLocation.TorsoL_B:
			return Critical.MechPart.TorsoL;
		case Critical.ArmorPointLocation.TorsoR:
		case Critical.ArmorPointLocation.TorsoR_B:
			return Critical.MechPart.TorsoR;
		case Critical.ArmorPointLocation.ArmL:
			return Critical.MechPart.ArmL;
		case Critical.ArmorPointLocation.ArmR:
			return Critical.MechPart.ArmR;
		case Critical.ArmorPointLocation.LegL:
			return Critical.MechPart.LegL;
		case Critical.ArmorPointLocation.LegR:
			return Critical.MechPart.LegR;
		default:
			return Critical.MechPart.Head;
		}
	}
	


	public Dictionary<Critical.MechPart, IntergerPair> internals {
		get {
			if (_internals == null) {
				_internals = new Dictionary<Critical.MechPart, IntergerPair>();
			}
			return _internals;
		}
	}
	/// <summary>
	/// Changing the total keeps existing damage, and a new part starts undamaged.
	/// </summary>
	public void SetInternals_Total (Critical.MechPart part, int amount) {
		if (!internals.ContainsKey (part)) {
			internals.Add (part, new IntergerPair(amount, 0));
		} else {
			internals[part].Set (amount, internals[part].damage);
		}
	}
	/// <summary>
	/// A missing part is inserted with zero total, so its armor cap also reads as zero.
	/// </summary>
	public int GetInternals_Total (Critical.MechPart part) {
		if (!internals.ContainsKey (part)) {
			internals.Add (part, new IntergerPair(0, 0));
		}
		return internals[part].total;
	}
	public void SetInternals_Damage (Critical.MechPart part, int amount) {
		if (internals.ContainsKey (part)) {
			internals[part].Set(internals[part].total, amount);
		}
	}

	/* 									*/
	/* critical components collection		*/
	/* 									*/
	
	public LinkedList<Critical> criticals {
		get {
			if (_criticals == null) {
				_criticals = new LinkedList<Critical>();
			}
			return _criticals;
		}
	}



	/* 									*/
	/* serialization						*/
	/* 									*/

	public static implicit operator VariantMini (Variant v) {
		// Copies the chassis, armor tons, each critical through its own conversion in list order,
		// and the eleven armor pairs. Every one of those locations must already be a key in armor,
		// or the dictionary indexer throws KeyNotFoundException. A null Variant converts to null.
		if (v != null) {
			VariantMini vmini = new VariantMini();
			vmini.criticals = new CriticalMini[v.criticals.Count];
			vmini.chassis = v.chassis;
			
			int i = 0;
			foreach (Critical c in v.criticals) {
				vmini.criticals[i] = c;
				i++;
			}
			
			vmini.armorTons = v.armorTons;
			vmini.armorHead = v.armor[Critical.ArmorPointLocation.Head];
			vmini.armorTorsoC = v.armor[Critical.ArmorPointLocation.TorsoC];
			vmini.armorTorsoC_B = v.armor[Critical.ArmorPointLocation.TorsoC_B];
			vmini.armorTorsoL = v.armor[Critical.ArmorPointLocation.TorsoL];
			vmini.armorTorsoL_B = v.armor[Critical.ArmorPointLocation.TorsoL_B];
			vmini.armorTorsoR = v.armor[Critical.ArmorPointLocation.TorsoR];
			vmini.armorTorsoR_B = v.armor[Critical.ArmorPointLocation.TorsoR_B];
			vmini.armorArmL = v.armor[Critical.ArmorPointLocation.ArmL];
			vmini.armorLegL = v.armor[Critical.ArmorPointLocation.LegL];
			vmini.armorArmR = v.armor[Critical.ArmorPointLocation.ArmR];
			vmini.armorLegR = v.armor[Critical.ArmorPointLocation.LegR];
			
			return vmini;
		}
		return null;
	}	
}
