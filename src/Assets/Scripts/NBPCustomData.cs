/*
 * Packs a message type and payload into one byte array: the type as a four-byte int, then the
 * payload bytes, or nothing more when data is null.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Text;
using System.Collections.Generic;
using System;
using System.Linq;

[Serializable]
public class NBPCustomData
{
	public NetWrapper.DataType dType;
	public byte[] data;

	public byte[] sequenced
	{
		get
		{
			List<byte> byteBuilder = new List<byte>();

			byte[] intBytes = BitConverter.GetBytes((int)dType);
			foreach (byte b in intBytes)
			{
				byteBuilder.Add(b);
			}

			if (data != null)
			{
				foreach (byte b in data)
				{
					byteBuilder.Add(b);
				}
			}

			return byteBuilder.ToArray();
		}
	}
}
