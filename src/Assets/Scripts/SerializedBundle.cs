/*
 * Converts a jagged byte array to one length-prefixed byte stream and back. sequenced writes each
 * sub-array as a four-byte int length followed by its bytes, and Unsequence reads records until
 * the data runs out. Both use static builder lists that all calls share and that each call clears
 * at its start.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Text;
using System.Collections.Generic;
using System;
using System.Linq;

//this script gets converted to a byte array 
[Serializable]
public class SerializedBundle
{
	public byte[][] bundle;
	static LinkedList<byte> _seqBuilder = null;
	static LinkedList<byte> seqBuilder
	{
		get
		{
			if (_seqBuilder == null)
			{
				_seqBuilder = new LinkedList<byte>();
			}
			return _seqBuilder;
		}
	}
	static List<byte[]> _unSeqBuilder = null;
	static List<byte[]> unSeqBuilder
	{
		get
		{
			if (_unSeqBuilder == null)
			{
				_unSeqBuilder = new List<byte[]>();
			}
			return _unSeqBuilder;
		}
	}

	public byte[] sequenced
	{
		get
		{
			seqBuilder.Clear();

			//enumerate through the bundle first piecewise
			foreach (byte[] subb in bundle)
			{
				//add length
				int length = subb.Length;
				byte[] intBytes = BitConverter.GetBytes(length);

				foreach (byte b in intBytes)
				{
					seqBuilder.AddLast(b);
				}

				//add array segment
				foreach (byte b in subb)
				{
					seqBuilder.AddLast(b);
				}
			}

			//convert to byte[]
			byte[] returner = new byte[seqBuilder.Count];
			seqBuilder.CopyTo(returner, 0);
			return returner;
		}
	}

	/// <summary>
	/// Example: [2,0,0,0,7,8,1,0,0,0,9] on little-endian gives [7,8] then [9]. The first record is
	/// removed, leaving 5 bytes; the second fails the one-extra-byte check, so it is added and the
	/// loop stops. A record longer than the remaining bytes is still added with its missing tail
	/// left zero. At most about 10000 records are read, and input under four bytes gives null.
	/// </summary>
	public static byte[][] Unsequence(byte[] inData)
	{
		//construct a serializable bundle and add to list
		unSeqBuilder.Clear();

		List<byte> dataBuild = inData.ToList();
		int len = 0;

		byte[] lenbytes = new byte[4];
		int maxCycler = 10000;
		bool truncated = false;
		while (dataBuild.Count >= 4)
		{
			if (truncated == false)
			{
				lenbytes[0] = dataBuild[0];
				lenbytes[1] = dataBuild[1];
				lenbytes[2] = dataBuild[2];
				lenbytes[3] = dataBuild[3];
				len = BitConverter.ToInt32(lenbytes, 0);

				byte[] dataCapture = new byte[len];
				for (int i = 0; i < len; i++)
				{
					if (dataBuild.Count >= (4 + i + 1))
					{
						dataCapture[i] = dataBuild[4 + i];
					}
					else
					{
						truncated = true;
					}
				}

				if (dataBuild.Count >= (len + 4 + 1))
				{
					dataBuild.RemoveRange(0, len + 4);
				}
				else
				{
					truncated = true;
				}

				unSeqBuilder.Add(dataCapture);

				if (!truncated)
				{
					maxCycler--;
					if (maxCycler < 0)
					{
						break;
					}
				}
				else
				{
					break;
				}
			}
			else
			{
				break;
			}
		}

		if (unSeqBuilder.Count > 0)
		{
			byte[][] output = new byte[unSeqBuilder.Count][];

			unSeqBuilder.CopyTo(output, 0);

			return output;
		}

		return null;
	}
}
