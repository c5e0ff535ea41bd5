/*
 * Finds routes across a graph of waypoint nodes grouped into nets, and steps a follower object
 * along the result. Path.BuildPath snaps the start and destination to the net's nearest nodes,
 * runs a best-first search over neighbor links, and stores the route in currentPath with the goal
 * first and the start node last. Path.Update then drops the last node each time the follower comes
 * within checkDistance in the horizontal plane. Net and Connection pick the nearest node or
 * segment to a point, projecting through Main.ProjectOnLine. Search state lives in each Node's
 * temp fields, so two searches over the same nodes must not overlap.
 */
using System.Collections.Generic;
using UnityEngine;

public class AStar
{

	/// <summary>
	/// Only the returned point is flattened; the input keeps its height for the projection.
	/// </summary>
	public static Vector3 ClosestToPoint(Vector3 a, Vector3 b, Vector3 input, bool flatten = false)
	{
		var output = Vector3.zero;
		output = Main.ProjectOnLine(a, b, input);

		if (flatten)
		{
			output.y = 0;
		}

		return output;
	}

	/// <summary>
	/// The first net whose connection search succeeds sets closestDist; a net without a usable
	/// connection is dropped and the next net tries to take its place. Returns null when nets is
	/// null or no net has a connection with coordinated endpoints.
	/// </summary>
	public static AStar.Net ClosestToPoint(LinkedList<AStar.Net> nets, Vector3 point, bool flatten = true)
	{
		AStar.Net output	= null;
		float closestDist	= float.PositiveInfinity;

		if (nets != null)
		{
			if (flatten)
			{
				point.y = 0;
			}

			foreach (var net in nets)
			{
				if (output == null)
				{
					output = net;
					AStar.Connection ccPath = output.ClosestToPoint(point, true);

					if (ccPath != null)
					{
						closestDist = Vector3.Distance(point, ccPath.ClosestToPoint(point, true));
					}
					else
					{
						output = null;
					}
				}
				else
				{
					AStar.Connection oCC = net.ClosestToPoint(point, false);

					if (oCC != null)
					{
						float dist = Vector3.Distance(point, oCC.ClosestToPoint(point, true));

						if (dist < closestDist)
						{
							output		= net;
							closestDist	= dist;
						}
					}
				}
			}
		}

		return output;
	}


	public class Path
	{
		public LinkedList<AStar.Node> currentPath;
		public GameObject follower;
		public float checkDistance;

		public Path(GameObject follower, float chkDist)
		{
			this.follower		= follower;
			this.checkDistance	= chkDist;
		}

		public void Reset(GameObject follower, float chkDist)
		{
			this.follower		= follower;
			this.checkDistance	= chkDist;
		}

		public void BuildPath(Vector3 fromPosition, Vector3 destination, AStar.Net onNet)
		{
			if (currentPath == null)
			{
				currentPath = new LinkedList<AStar.Node>();
			}
			else
			{
				currentPath.Clear();
			}

			// Nodes are picked by full 3D distance, so the height of both points counts here.
			AStar.Node start = onNet.FindClosest(fromPosition);
			AStar.Node goal	= onNet.FindClosest(destination);

			// Both early returns leave currentPath empty, which Update treats as nothing to
			// follow.
			if (start == null || goal == null) return;

			if (start == goal) return;

			// The comparer never returns 0, so equal keys are stored as separate entries instead
			// of clashing. Index 0 always holds the smallest key, which is distance so far plus
			// straight-line distance to the goal.
			SortedList<float, AStar.Node> nodeQueue = new SortedList<float, AStar.Node>(Comparer<float>.Create((x, y) => x > y ? 1 : -1));
			List<AStar.Node> visited				= new List<AStar.Node>();

			nodeQueue.Add(0, start);

			// Other nodes may still hold temp values from earlier searches. They are only compared
			// once queued in this run, and queuing overwrites them first.
			start.temp_previousOnPathFind	= null; 
			start.temp_distance				= 0;	

			while (nodeQueue.Count > 0)
			{
				start			= nodeQueue.Values[0];
				nodeQueue.RemoveAt(0);
				float theDist	= start.temp_distance;

				visited.Add(start);

				if (start == goal)
				{
					break;
				}
				else
				{
					foreach (var neighbor in start.neighbors)
					{
						if (neighbor.hasCoordinates)
						{
							// A linear scan of the queue, needed because entries are keyed by
							// score, not by node.
							int queued = nodeQueue.IndexOfValue(neighbor);
							// Example: start has g=0, a neighbor 3 away and 4 from the goal gets
							// g=3 and is queued with key 7. A later route to it costs less only if
							// its new g is below 3.
							if (!visited.Contains(neighbor) && (queued < 0 || theDist + (neighbor.position - start.position).magnitude < neighbor.temp_distance))
							{
								if (queued >= 0) nodeQueue.RemoveAt(queued);

								neighbor.temp_previousOnPathFind	= start;

								neighbor.temp_distance				= theDist + (neighbor.position - start.position).magnitude;

								float nToGoalDist					= (neighbor.position - goal.position).magnitude;

								try
								{
									nodeQueue.Add(neighbor.temp_distance + nToGoalDist, neighbor);
								}
								catch { }
							}
						}
					}
				}
			}

			// Walks back from the goal through the predecessor links, adding goal first; the loop
			// stops at the start node because its link was cleared above.
			if (start == goal)
			{
				while (start.temp_previousOnPathFind != null)
				{
					currentPath.AddLast(start);
					start = start.temp_previousOnPathFind;
				}

				//since we skip in the above, we need to add the last start node into the list
				currentPath.AddLast(start);
			}

		}

		/// <summary>
		/// BuildPath must run first, since currentPath is created there. At most one node is
		/// dropped per call.
		/// </summary>
		public void Update()
		{
			if (currentPath.Count > 0 && follower != null)
			{
				Vector3 followLocation			= follower.transform.position;
				LinkedListNode<AStar.Node> lnkNode = currentPath.Last;
				Vector3 nextStep				= lnkNode.Value.position;

				followLocation.y	= 0;
				nextStep.y			= 0;

				if (Vector3.Distance(followLocation, nextStep) < checkDistance)
				{
					currentPath.RemoveLast();
				}
			}
		}

	}

	public class Net
	{
		public enum NetType
		{
			Region,
			AINet,
			WayNet
		}

		LinkedList<AStar.Node> _nodes;
		Dictionary<string, AStar.Node> _sortedNodes;
		LinkedList<AStar.Connection> _conns;
		public string name;
		public NetType netType;

		public Net() { /*ctor*/ }

		public LinkedList<AStar.Node> nodes
		{
			get
			{
				if (_nodes == null)
				{
					_nodes = new LinkedList<AStar.Node>();
				}
				return _nodes; 
			}
		}

		public Dictionary<string, AStar.Node> sortedNodes
		{
			get
			{
				// Built once from the nodes present at first access. Nodes added later are not
				// included, and a repeated name makes Dictionary.Add throw.
				if (_sortedNodes == null && nodes != null)
				{
					_sortedNodes = new Dictionary<string, AStar.Node>();
					foreach (AStar.Node node in nodes)
					{
						_sortedNodes.Add(node.name, node);
					}
				}

				return _sortedNodes;
			}
		}

		public LinkedList<AStar.Connection> connections
		{
			get
			{
				if (_conns == null)
				{
					_conns = new LinkedList<AStar.Connection>();
				}
				return _conns; 
			}
		}

		public AStar.Node FindClosest(Vector3 position)
		{
			AStar.Node output = null;
			float distance = float.PositiveInfinity;

			foreach (var node in nodes)
			{
				if (node.hasCoordinates)
				{
					if (output == null)
					{
						output = node;
						distance = Vector3.Distance(position, output.position);
					}
					else
					{
						float newDist = Vector3.Distance(position, node.position);
						if (newDist < distance)
						{
							distance = newDist;
							output = node;
						}
					}
				}
			}

			return output;
		}

		/// <summary>
		/// With flatten, both the query point and each projected point lose their height, so
		/// distances are horizontal.
		/// </summary>
		public Connection ClosestToPoint(Vector3 from, bool flatten = false)
		{
			Connection output = null;
			float closest = float.PositiveInfinity;

			if (flatten)
			{
				from.y = 0;
			}

			foreach (AStar.Connection connection in connections)
			{
				if (connection.a.hasCoordinates && connection.b.hasCoordinates)
				{
					if (output == null)
					{
						output = connection;
						closest = Vector3.Distance(from, connection.ClosestToPoint(from, flatten));
					}
					else
					{
						Vector3 test = connection.ClosestToPoint(from, flatten);
						float dist = Vector3.Distance(from, test);
						if (dist < closest)
						{
							output = connection;
							closest = dist;
						}
					}
				}
			}

			return output;
		}



		/// <summary>
		/// For AINet, every usable connection is drawn in green. A yellow ray marks the connection
		/// nearest a point 20 units ahead of the main camera. Without a camera, the target stays at
		/// the origin and the first usable connection is marked. Other net types are drawn in red.
		/// </summary>
		public void DebugDisplay()
		{
			if (netType == AStar.Net.NetType.AINet)
			{
				Camera cam = Camera.main;
				Vector3 target = Vector3.zero;

				if (cam != null)
				{
					target = cam.transform.position + cam.transform.forward * 20;
				}
				AStar.Connection oClsD = null;
				foreach (var conn in connections)
				{
					if (conn.a.hasCoordinates && conn.b.hasCoordinates)
					{
						if (oClsD == null)
						{
							oClsD = conn;
						}
						else
						{
							if (cam != null)
							{
								Vector3 pD			= oClsD.ClosestToPoint(target, false);
								Vector3 pC			= conn.ClosestToPoint(target, false);
								float dToConn		= Vector3.Distance(target, pC);
								float dToOClsD		= Vector3.Distance(target, pD);

								if (dToConn < dToOClsD)
								{
									oClsD = conn;
								}
							}
						}
						Debug.DrawLine(conn.a.position, conn.b.position, Color.green);
					}
				}

				if (oClsD != null)
				{
					Vector3 posToDraw = oClsD.ClosestToPoint(target, false);
					Debug.DrawRay(posToDraw, Vector3.up * 5, Color.yellow);
				}
			}
			else
			{
				foreach (var conn in connections)
				{
					if (conn.a.hasCoordinates && conn.b.hasCoordinates)
					{
						Debug.DrawLine(conn.a.position, conn.b.position, Color.red);
					}
				}
			}
		}
	}

	public class Node
	{
		/// <summary>
		/// Scratch values written by Path.BuildPath: the predecessor on the best known route and
		/// the distance from the start.
		/// </summary>
		public AStar.Node temp_previousOnPathFind;
		public float temp_distance;
		public int myIndex;
		public float arrangenodes = float.NegativeInfinity;
		public int[] strangeIndex;
		public Vector3 position;

		public Net waynet;

		LinkedList<AStar.Node> _connectedNodes;
		public string nameInArray;
		public string name;
		public string auxname;
		public bool hasCoordinates;

		public Node(AStar.Net parent, Vector3 pos)
		{
			waynet		= parent;
			position	= pos;
		}

		public LinkedList<AStar.Node> neighbors
		{
			get
			{
				if (_connectedNodes == null)
				{
					_connectedNodes = new LinkedList<AStar.Node>();
				}
				return _connectedNodes;
			}
		}

		/// <summary>
		/// Ties keep this node's own position, since only a strictly shorter distance replaces it.
		/// </summary>
		public Vector3 NearestInNeighborhood(Vector3 follower)
		{
			Vector3 output	= this.position;
			float distance	= Vector3.Distance(follower, output);
			foreach (AStar.Node neighbor in neighbors)
			{
				var dist = Vector3.Distance(follower, neighbor.position);

				if (dist < distance)
				{
					distance = dist;
					output = neighbor.position;
				}
			}

			return output;
		}
	}


	public class Connection
	{
		public Node a;
		public Node b;

		public Vector3 tempRefPos;

		public Connection() { /*ctor*/ }

		public Vector3 ClosestToPoint(Vector3 input, bool flatten = false)
		{
			// If an endpoint is missing or lacks coordinates, the result stays Vector3.zero.
			Vector3 output	= Vector3.zero;

			if (a != null && b != null && a.hasCoordinates && b.hasCoordinates)
			{
				output = Main.ProjectOnLine(a.position, b.position, input);
			}

			if (flatten)
			{
				output.y = 0;
			}

			return output;
		}

		/// <summary>
		/// Only the neighbor links are cut; the Connection stays in any net's connections list.
		/// </summary>
		public void Disconnect()
		{
			if (a != null && b != null)
			{
				a.neighbors.Remove(b);
				b.neighbors.Remove(a);
			}
		}
	}
}
