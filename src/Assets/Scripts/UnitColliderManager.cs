/*
 * Builds and maintains mesh-collider proxies for a Mech owner. Start copies the mesh of each body
 * piece onto a new unparented object, covering the torso, thighs, calves, upper arms, and any
 * lower arm that has a mesh. Each proxy gets a shared placeholder material and a MeshCollider, has
 * its layer set, is tagged with a MechPart and is recorded in parts. LateUpdate moves every proxy
 * onto its source transform each frame while the owner is a Mech, and OnDestroy destroys them.
 * Only the torso proxy carries left, center and right bounds for splitting hits.
 */
using UnityEngine;
using System.Collections.Generic;

public class UnitColliderManager : MonoBehaviour {
	private List<UnitColliderPart> _parts;
	public List<UnitColliderPart> parts {
		get {
			if (_parts == null) {
				_parts = new List<UnitColliderPart>();
			}
			return _parts;
		}
	}

	private static Material[] _defaultMatArray;
	public static Material[] defaultMatArray {
		get {
			if (_defaultMatArray == null) {
				// One array, created on first access, is shared by every proxy of every manager.
				_defaultMatArray = new Material[1];
				_defaultMatArray[0] = Main.dummyMaterial;
			}
			return _defaultMatArray;
		}
	}

	public object owner;

	/// <summary>
	/// Any owner that is not a Mech reads back as null, which disables both Start and LateUpdate.
	/// </summary>
	public Mech mechOwner {
		get {
			if (owner != null) {
				if (owner is Mech) {
					return owner as Mech;
				}
				return null;
			}
			return null;
		}
		set {
			owner = value;
		}
	}

	/// <summary>
	/// Runs once, so owner must already be a Mech by this point; otherwise no proxies are ever
	/// built.
	/// </summary>
	void Start () {
		if (mechOwner != null) {
			GameObject tCollContainer = new GameObject("Torso collider");
			UnitColliderPart torsoColl = PreparePiece(tCollContainer, mechActualTorso);
			// Bounds is a struct, so center and right below are copies of left. All three start
			// one third of the torso wide, then left is moved to x = third and right to x =
			// -third, while center keeps the original center. For a torso 3 wide, each is 1 wide,
			// at x = 1, the original x, and -1.
			torsoColl.left.center = new Vector3(mechOwner.torsoCollider.center.x, mechOwner.torsoCollider.center.y, mechOwner.torsoCollider.center.z);
			torsoColl.left.size = new Vector3(mechOwner.torsoCollider.size.x / 3.0f, mechOwner.torsoCollider.size.y, mechOwner.torsoCollider.size.z);
			torsoColl.center = torsoColl.left;
			torsoColl.right = torsoColl.left;
			float sizeX = mechOwner.torsoCollider.size.x / 3.0f;
			float halfWidth = sizeX / 2.0f;
			torsoColl.left.center = new Vector3(sizeX, torsoColl.left.center.y, torsoColl.left.center.z);
			torsoColl.right.center = new Vector3(-sizeX, torsoColl.left.center.y, torsoColl.left.center.z);
			torsoColl.part = Critical.MechPart.TorsoC;

			GameObject lThigh = new GameObject("Left thigh collider");
			PreparePiece(lThigh, mechOwner.lThigh).part = Critical.MechPart.LegL;

			GameObject lCalf = new GameObject("Left calf collider");
			UnitColliderPart lCalfc = PreparePiece(lCalf, mechOwner.lCalf);
			lCalfc.part = Critical.MechPart.LegL;

			GameObject rThigh = new GameObject("Right thigh collider");
			PreparePiece(rThigh, mechOwner.rThigh).part = Critical.MechPart.LegR;

			GameObject rCalf = new GameObject("Right calf collider");
			UnitColliderPart rcalfc = PreparePiece(rCalf, mechOwner.rCalf);
			rcalfc.part = Critical.MechPart.LegR;

			GameObject larm = new GameObject("Left arm collider");
			PreparePiece(larm, mechOwner.larm).part = Critical.MechPart.ArmL;
			// The lower arm proxy is built only when the hand has a MeshFilter. Every other source
			// passed to PreparePiece must have one, since PreparePiece reads its mesh without a
			// check.
			if(mechOwner.lhand.GetComponent<MeshFilter>() != null) {
				larm = new GameObject("Left lower arm collider");
				UnitColliderPart lhand = PreparePiece(larm, mechOwner.lhand);
				lhand.part = Critical.MechPart.ArmL;
			}

			GameObject rarm = new GameObject("Right arm collider");
			PreparePiece(rarm, mechOwner.rarm).part = Critical.MechPart.ArmR;
			if(mechOwner.rhand.GetComponent<MeshFilter>() != null) {
				larm = new GameObject("Right lower arm collider");
				UnitColliderPart rhand = PreparePiece(larm, mechOwner.rhand);
				rhand.part = Critical.MechPart.ArmR;
			}

		}
	}

	/// <summary>
	/// The proxies are created without a parent, so they are not destroyed along with this object
	/// and must be removed here.
	/// </summary>
	void OnDestroy () {
		foreach (UnitColliderPart p in parts) {
			if (p != null) {
				Destroy(p.gameObject);
			}
		}
	}

	private UnitColliderPart PreparePiece (GameObject onEmpty, Transform fromMeshedTransform) {
		MeshFilter mf = onEmpty.AddComponent<MeshFilter>();
		mf.mesh = fromMeshedTransform.GetComponent<MeshFilter>().mesh;

		MeshRenderer mr = onEmpty.AddComponent<MeshRenderer>();
		mr.materials = defaultMatArray;

		MeshCollider collider = onEmpty.AddComponent<MeshCollider>();

		onEmpty.layer = 10;

		UnitColliderPart part = onEmpty.AddComponent<UnitColliderPart>();
		// This back link is how UnitColliderPart reaches the Mech through this manager.
		part.owner = this;
		part.referencedTransform = fromMeshedTransform;
		parts.Add(part);

		return part;
	}
	
	// Update is called once per frame
	void LateUpdate () {
		// Runs after every Update, so proxies take the pose their sources ended the frame with;
		// only position and rotation are copied, and scale stays as created.
		if (mechOwner != null) {
			foreach (UnitColliderPart p in parts) {
				p.transform.position = p.referencedTransform.position;
				p.transform.rotation = p.referencedTransform.rotation;
			}
		}
	}

	public Transform mechActualTorso {
		get {
			if (mechOwner != null) {
				return mechOwner.torsoPolygons;
			}
			return null;
		}
	}
}
