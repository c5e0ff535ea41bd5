using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Data holder only, with no behaviour of its own. owner is the mech these values belong to. The
/// old* fields hold previously recorded values.
/// </summary>
public class NBNetworkingVariables
{
	public Mech owner;

	public int net_mVecTick;
	public float net_coordTimer; //three updates a second
	public float net_globalTimer; //twenty updates a second

	public float oldSpeedTarget; //speedtarget | ad
	public float oldNodeDirection; //node direction | ad
	public bool oldTurningSpeed_L; //turn left? | ad
	public bool oldTurningSpeed_R; //turn right? | ad
	public Vector3 oldDTarget; //twist ~
	public Vector3 oldAimPoint; //aim ~
	public float oldSpeed; //current speed
	public float oldYSpeed; //vertical speed
	public bool oldNeedFire1; //left-click | fire command send [bundle]
	public float oldPosX;
	public float oldPosY;
	public float oldPosZ;
	public float oldTorsoX;
	public float oldTorsoY;
	public float oldHeat;
	bool doSet = false; //do set everything first time
}
