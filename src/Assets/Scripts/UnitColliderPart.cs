/*
 * Turns a hit on one mech collider proxy into armor damage on the owning Mech's variant, together
 * with torso twist recoil, added instability and, in networked play, an outgoing damage message.
 */
using UnityEngine;

public class UnitColliderPart : MonoBehaviour {
	public Transform referencedTransform;
	public UnitColliderManager owner;

	public Critical.MechPart part;

	public Bounds left, center, right;

	public Mech mechOwner {
		get {
			if (owner != null) {
				return owner.mechOwner;
			}
			return null;
		}
	}

	public void Damage (float damage, float knockback, Critical.MechPart onPart, Vector3 localizedPoint, bool broadcast = true) {
		switch (onPart) {
		case Critical.MechPart.TorsoC:
			// Torso hits are split by the point's local position. Left is tested first, then
			// center, then right, and a point inside none of them deals no armor damage.
			if(left.Contains(localizedPoint)) {
				mechOwner.variant.AddArmor_Damage (Critical.ArmorPointLocation.TorsoL, damage);
			}
			else if (center.Contains(localizedPoint)) {
				mechOwner.variant.AddArmor_Damage (Critical.ArmorPointLocation.TorsoC, damage);
			}
			else if (right.Contains(localizedPoint)) {
				mechOwner.variant.AddArmor_Damage (Critical.ArmorPointLocation.TorsoR, damage);
			}
			break;
		case Critical.MechPart.LegL:
			mechOwner.variant.AddArmor_Damage (Critical.ArmorPointLocation.LegL, damage);
			break;
		case Critical.MechPart.LegR:
			mechOwner.variant.AddArmor_Damage (Critical.ArmorPointLocation.LegR, damage);
			break;
		case Critical.MechPart.ArmL:
			mechOwner.variant.AddArmor_Damage (Critical.ArmorPointLocation.ArmL, damage);
			break;
		case Critical.MechPart.ArmR:
			mechOwner.variant.AddArmor_Damage (Critical.ArmorPointLocation.ArmR, damage);
			break;
		case Critical.MechPart.Head:
			mechOwner.variant.AddArmor_Damage (Critical.ArmorPointLocation.Head, damage);
			break;
		}

		if (mechOwner.state != Mech.State.Destroyed) {
			// Knockback is scaled tenfold for the recoil but added unscaled to instability, which
			// still grows on a destroyed mech.
			mechOwner.TorsoTwistRecoil (transform.TransformPoint(localizedPoint), knockback * 10.0f);
		}
		mechOwner.instability += knockback;

		// The message carries this proxy's own part rather than onPart; passing broadcast as false
		// skips sending.
		if (broadcast && mechOwner.controlMode == Mech.ControlMode.Networked) {
			mechOwner.Network_DamageSend (damage, knockback, part, localizedPoint);
		}
	}
}
