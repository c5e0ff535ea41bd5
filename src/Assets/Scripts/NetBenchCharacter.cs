/*
 * Holds per-character network state: the client data, the owning mech, an initialization status, a
 * stats flag and two screen positions.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class NetBenchCharacter
{
	//No need to store name etc in this script
	public NetBenchClient myClientData;
	public Mech mechOwner;
	public enum Status
	{
		NotInitialized,
		Initialized
	}
	public Status status;
	public bool showStats;
	/// <summary>
	/// Created on first read, so cComsUsed never returns null.
	/// </summary>
	LinkedList<string> _cComsUsed = null;
	public LinkedList<string> cComsUsed
	{
		get
		{
			if (_cComsUsed == null)
			{
				_cComsUsed = new LinkedList<string>();
			}
			return _cComsUsed;
		}
	}
	public Vector2 cComsPos;
	public Vector2 buffPos;

	public void Clear()
	{

	}
}
