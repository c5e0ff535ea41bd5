using UnityEngine;

/// <summary>
/// Main node class used in MaxConvert .NET
/// </summary>
[System.Serializable]
public class ZNode
{
    /// <summary>
    /// Index number in <see cref="MaxConvert.ZRD.nodeArray"/>
    /// </summary>
    public int realIndex;
    /// <summary>
    /// Unity object attached to this node
    /// </summary>
    public GameObject unityOb;
    /// <summary>
    /// Enumeration type used when <see cref="_obj"/> is not one of the known node types
    /// </summary>
    /// <remarks>Used mainly during jsonTreeView construction when <see cref="MaxConvert.ZRD"/> is not available</remarks>
    public NodeType abstractNodeType;   //for jsonTreeView

    object _obj;

    /// <summary>
    /// Only Empty, Object3d and Lod carry a parent index. Every other kind, and an unset node,
    /// reports -1.
    /// </summary>
    public int parent
    {
        get
        {
            switch (nodeType)
            {
                case NodeType.Empty:
                    return empty.parent;
                case NodeType.Object3d:
                    return object3D.parent;
                case NodeType.Lod:
                    return lod.parent;
                default:
                    return -1;
            }
        }
    }

    /// <summary>
    /// Name of the node
    /// </summary>
    /// <value>Reflects the value of its ztdata wrapper</value>
    public string name
    {
        get
        {
            // Kinds without a stored name report their enum name, e.g. a light node returns
            // "Light". An unset node returns "-1".
            switch (nodeType)
            {
                case NodeType.Empty:
                    return empty.name;
                case NodeType.Object3d:
                    return object3D.name;
                case NodeType.Lod:
                    return lod.name;
                default:
                    return nodeType.ToString();
            }
        }
        // Assigning a name to a light, display or unset node is silently ignored.
        set
        {
            switch (nodeType)
            {
                case NodeType.Empty:
                    if (empty != null)
                    {
                        empty.name = value;
                    }
                    break;
                case NodeType.Object3d:
                    if (object3D != null)
                    {
                        object3D.name = value;
                    }
                    break;
                case NodeType.Lod:
                    if (lod != null)
                    {
                        lod.name = value;
                    }
                    break;
            }
            //set Unity GameObject internal name, so it shows in Editor too
            if (nodeType == NodeType.Empty || nodeType == NodeType.Object3d || nodeType == NodeType.Lod)   //empty, object3d & lod
            {
                if (unityOb != null)
                {
                    unityOb.name = value;
                }
            }
        }
    }

    /// <summary>
    /// Object type (empty, object3d, lod, light, display)
    /// </summary>
    /// <remarks>-1 when <see cref="_obj"/> wasn't set; for other object types the node type is received from <see cref="abstractNodeType"/></remarks>
    public NodeType nodeType
    {
        // The kind is taken from the runtime type of obj, tested in this order. abstractNodeType
        // is used only when obj holds some other type, such as ZCamera, which has no accessor
        // here.
        get
        {
            if (obj != null)
            {
                if (empty != null)
                {
                    return NodeType.Empty;
                }
                else if (object3D != null)
                {
                    return NodeType.Object3d;
                }
                else if (light != null)
                {
                    return NodeType.Light;
                }
                else if (lod != null)
                {
                    return NodeType.Lod;
                }
                else if (display != null)
                {
                    return NodeType.Display;
                }
                else
                {
                    return abstractNodeType;
                }
            }
            else
            {
                // -1 has no named member in NodeType.
                return ((NodeType)(-1));
            }
        }
    }

    /// <summary>
    /// Variable containing one of <see cref="ZEmpty"/>, <see cref="ZObject3D"/>, <see cref="ZLight"/>, <see cref="ZLod"/>, <see cref="ZDisplay"/>, <see cref="ZCamera"/>
    /// </summary>
    public object obj
    {
        get
        {
            return _obj;
        }
        set
        {
            _obj = value;
        }
    }

    /// <summary>
    /// Empty node, if applicable
    /// </summary>
    public ZEmpty empty
    {
        get
        {
            if (obj != null)
            {
                // Returns null unless obj is exactly this kind, so at most one typed accessor is
                // non-null at a time.
                return (obj is ZEmpty) ? (obj as ZEmpty) : null;
            }
            else
            {
                return null;
            }
        }
        set
        {
            // All typed setters write the same obj field. Assigning any of them replaces whatever
            // node was stored, and assigning null through any of them clears it, e.g. light = null
            // also clears an Empty.
            obj = value;
        }
    }

    /// <summary>
    /// Object3d node, if applicable
    /// </summary>
    public ZObject3D object3D
    {
        get
        {
            if (obj != null)
            {
                return (obj is ZObject3D) ? (obj as ZObject3D) : null;
            }
            else
            {
                return null;
            }
        }
        set
        {
            obj = value;
        }
    }

    /// <summary>
    /// Light node, if applicable
    /// </summary>
    public ZLight light
    {
        get
        {
            if (obj != null)
            {
                return (obj is ZLight) ? (obj as ZLight) : null;
            }
            else
            {
                return null;
            }
        }
        set
        {
            obj = value;
        }
    }

    /// <summary>
    /// Level of detail node, if applicable
    /// </summary>
    public ZLod lod
    {
        get
        {
            if (obj != null)
            {
                return (obj is ZLod) ? (obj as ZLod) : null;
            }
            else
            {
                return null;
            }
        }
        set
        {
            obj = value;
        }
    }

    /// <summary>
    /// Display node, if applicable
    /// </summary>
    public ZDisplay display   //its like Window, found in maps only, one per map, contains camera, doesnt have name
    {
        get
        {
            if (obj != null)
            {
                return (obj is ZDisplay) ? (obj as ZDisplay) : null;
            }
            else
            {
                return null;
            }
        }
        set
        {
            obj = value;
        }
    }

    /// <summary>
    /// Node object type
    /// </summary>
    /// <remarks>List was brought from MaxConvert .NET source code</remarks>
    public enum NodeType
    {
        /// <summary>
        /// Values are explicit and skip 7 and 8.
        /// </summary>
        Empty = 0,
        Camera = 1,     //not confirmed, though exists
        World = 2,      //not confirmed, though exists
        Window = 3,     //not confirmed, though exists
        Display = 4,
        Object3d = 5,
        Lod = 6,
        Light = 9,
    }

    /// <summary>
    /// Should Unity try to make surface contact with this node (and children)
    /// </summary>
    /// <param name="enal">Enabled?</param>
    /// <param name="recursive">Also check and set for child nodes?</param>
    public void SetIntersectSurface(bool enal, bool recursive = true)
    {
        // Nothing happens, not even to children, when no GameObject is attached.
        if (unityOb != null)
        {
            // Only Object3d nodes toggle a collider and record the flag. Other kinds just pass the
            // call on to their children.
            if (object3D != null)
            {
                UnityEngine.MeshCollider col = unityOb.GetComponent<MeshCollider>();
                if (col != null)
                {
                    col.enabled = enal;
                }

                // Keeps the stored flag matching the collider state.
                object3D.flags.intersect_surface = enal;
            }

            // Walks the Unity transform hierarchy, not the children arrays. A child without
            // ZNodeInstance is skipped together with everything below it. With recursive false,
            // the loop still runs but does nothing.
            foreach (Transform ch in unityOb.transform)   //for all child nodes
            {
                ZNodeInstance zn = ch.gameObject.GetComponent<ZNodeInstance>();
                if (zn != null && recursive)  //call recursively
                {
                    zn.zNode.SetIntersectSurface(enal, recursive);
                }
            }
        }
    }

    /// <summary>
    /// Should this node and children always scroll UVs by given amount
    /// </summary>
    /// <param name="enal">Enabled?</param>
    /// <param name="UVspeed">Scrolling speed</param>
    /// <param name="recursive">Also check and set for child nodes?</param>
    public void Object3DSetScrollAlways(bool enal, Vector2 UVspeed, bool recursive = true)
    {
        if (this.unityOb != null)
        {
            if (this.object3D != null)
            {
                UnityEngine.MeshRenderer mr = this.unityOb.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    // sharedMaterials are edited in place, so every renderer using these materials
                    // scrolls too.
                    foreach (Material m in mr.sharedMaterials)
                    {
                        // Disabling writes a zero speed rather than removing the property. The
                        // Vector2 is widened to a Vector4 with z and w set to 0.
                        m.SetVector("_Scroll", enal ? UVspeed : Vector2.zero);
                    }
                }
            }

            foreach (Transform ch in this.unityOb.transform)   //for all child nodes
            {
                ZNodeInstance zn = ch.gameObject.GetComponent<ZNodeInstance>();
                if (zn != null && recursive)  //call recursively
                {
                    zn.zNode.Object3DSetScrollAlways(enal, UVspeed, recursive);
                }
            }
        }
    }
}

/// <summary>
/// <see cref="ZNode"/> wrapper for Empty nodes
/// </summary>
[System.Serializable]
public class ZEmpty : AbstractStructure
{
    public string name;
    public ZNodeBitFlags flags;
    public int unk044;
    public int zone_id;
    public ZBBox bboxes;
    public int parent;

    public struct ZBBox
    {
        public CornerPair unk116;
        public CornerPair unk140;
        public CornerPair unk164;
        
        /// <summary>
        /// Example: a (0, 0, 0) and b (2, -4, 1) give center (1, -2, 0.5) and size (2, 4, 1). Size
        /// is per-axis absolute, so corner order does not matter.
        /// </summary>
        public struct CornerPair
        {
            public Vector3 a;
            public Vector3 b;
            
            /// <summary>center of a vector between two Corner Pair points</summary>
            public Vector3 center { get { return (a + b) / 2; } }
            /// <summary>vector represented by <see cref="a"/> - <see cref="b"/></summary>
            public Vector3 size { get { return new Vector3(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y), Mathf.Abs(b.z - a.z)); } }

            public SimpleJSON.JSONNode asArray
            {
                set
                {
                    // Expects exactly six numbers: a.x, a.y, a.z, then b.x, b.y, b.z. Any other
                    // count, or null, is ignored and the previous corners are kept.
                    if (value != null && value.Count == 6)
                    {
                        this.a.x = value[0];
                        this.a.y = value[1];
                        this.a.z = value[2];
                        this.b.x = value[3];
                        this.b.y = value[4];
                        this.b.z = value[5];
                        // Mirroring negates x of both corners, e.g. [1, 2, 3, 4, 5, 6] gives a
                        // (-1, 2, 3) and b (-4, 5, 6).
                        if (Main.mirrorData)
                        {
                            this.a = Vector3.Reflect(this.a, Vector3.right);
                            this.b = Vector3.Reflect(this.b, Vector3.right);
                        }
                    }
                }
            }
        }
    }
}

/// <summary>
/// <see cref="ZNode"/> wrapper for Object3d nodes
/// </summary>
[System.Serializable]
public class ZObject3D
{
    public string name;
    public ZTransformation transformation;
    public int matrix_signs;
    public ZNodeBitFlags flags;
    public int zone_id;
    public object area_partition;
    public int mesh_index;
    public int parent;
    public object[] children;

    public int data_ptr;
    public int parent_array_ptr;
    public int children_array_ptr;
    public ZEmpty.ZBBox bboxes;
}

/// <summary>
/// Object3d animation
/// </summary>
[System.Serializable]
public class ZTransformation
{
    /// <summary>End rotation</summary>
    public Vector3 rotation;
    /// <summary>End translation</summary>
    public Vector3 translation;
}

/// <summary>
/// <see cref="ZNode"/> wrapper for Lod nodes
/// </summary>
[System.Serializable]
public class ZLod
{
    public string name;
    public bool level;
    public float[] range;
    public double unk60;
    public object unk76;
    public ZNodeBitFlags flags;
    public int zone_id;
    public object area_partition;
    public int parent;
    public object[] children;   //object3d only

    public int data_ptr;
    public int parent_array_ptr;
    public int children_array_ptr;
    public float[] unk116;
}

/// <summary>
/// <see cref="ZNode"/> flags
/// </summary>
[System.Serializable]
public class ZNodeBitFlags
{
    // 0000
    //| 100|  0x01    active
    //| 200|  0x02    altitude_surface
    //| 400|  0x04    intersect_surface
    //| 800|  0x08    intersect_bbox
    //| 001| 0x0010   landmark
    //| 002| 0x0020   unk08
    //| 004| 0x0040   has_mesh
    //| 008| 0x0080   unk10

    //|   1|  0x1000   unk15 (hmm, these two arent children of the first flags dword! Monolith forgot those fields)
    //|   2|  0x2000   can_modify
    //|   4|  0x4000   clip_to
    //|   8|  0x8000   tree_valid
    //| 1  | 0x10000   oVerride
    //| 2  | 0x20000   id_zone_check
    //| 4  | 0x40000   unk25
    //|1   | 0x80000   unk28    mostly acyw uses this bit (unconfirmed, brought from MaxConvert source)

    /// <summary>
    /// Is this node active and visible
    /// </summary>
    public bool active;
    /// <summary>
    /// Does this node support altitude surface contact
    /// </summary>
    public bool altitude_surface;
    /// <summary>
    /// Does this node support making surface contact
    /// </summary>
    public bool intersect_surface;
    /// <summary>
    /// Does this node support bounding box intersection
    /// </summary>
    public bool intersect_bbox;
    /// <summary>
    /// Not sure what this is, present in almost all maps
    /// </summary>
    public bool landmark;
    /// <summary>
    /// Unknown, brought from MaxConvert .NET
    /// </summary>
    public bool unk08;
    /// <summary>
    /// Does this node reference a mesh
    /// </summary>
    public bool has_mesh;
    /// <summary>
    /// Unknown, brought from MaxConvert .NET
    /// </summary>
    public bool unk10;
    /// <summary>
    /// Unknown, brought from MaxConvert .NET
    /// </summary>
    public bool unk15;
    /// <summary>
    /// Used in ZEB papers, if this node can be affected by exploding buildings
    /// </summary>
    public bool can_modify;
    /// <summary>
    /// Unknown, brought from MaxConvert .NET
    /// </summary>
    public bool clip_to;
    /// <summary>
    /// Unknown, brought from MaxConvert .NET
    /// </summary>
    public bool tree_valid;
    /// <summary>
    /// Unknown, brought from MaxConvert .NET
    /// </summary>
    public bool oVerride;
    /// <summary>
    /// Unknown, brought from MaxConvert .NET
    /// </summary>
    public bool id_zone_check;
    /// <summary>
    /// Unknown, brought from MaxConvert .NET
    /// </summary>
    public bool unk25;
    /// <summary>
    /// Unknown, brought from MaxConvert .NET
    /// </summary>
    public bool unk28;

    /// <summary>
    /// Get new <see cref="ZNodeBitFlags"/> from json string
    /// </summary>
    /// <param name="node">JSON node</param>
    /// <returns></returns>
    public static ZNodeBitFlags FromJSONNode(SimpleJSON.JSONNode node)
    {
        ZNodeBitFlags f = null;
        // A null node yields null, not an all-false instance.
        if (node != null)
        {
            f = new ZNodeBitFlags();
            // Each pass reads the same keys from node, so the result does not depend on the child
            // count. An empty node skips the loop and leaves every flag false.
            foreach (SimpleJSON.JSONNode bf in node)    //iterate thru each node of flags
            {
                f.active = node["active"];
                f.altitude_surface = node["altitude_surface"];
                f.intersect_surface = node["intersect_surface"];
                f.intersect_bbox = node["intersect_bbox"];
                f.landmark = node["landmark"];
                f.unk08 = node["unk08"];
                f.has_mesh = node["has_mesh"];
                f.unk10 = node["unk10"];
                f.unk15 = node["unk15"];
                f.can_modify = node["can_modify"];
                f.clip_to = node["clip_to"];
                // The JSON key is "override". The field is named oVerride because override is a C#
                // keyword.
                f.oVerride = node["override"];
                f.tree_valid = node["tree_valid"];
                f.id_zone_check = node["id_zone_check"];
                f.unk25 = node["unk25"];
                f.unk28 = node["unk28"];
            }
        }
        return f;
    }
}

/// <summary>
/// <see cref="ZNode"/> wrapper for Light nodes
/// </summary>
[System.Serializable]
public class ZLight
{
    public Vector3 direction;
    public float diffuse;
    public float ambient;
    public Vector3 color;
    public Vector2 range;

    public int parent_ptr;
    public int data_ptr;
}

/// <summary>
/// <see cref="ZNode"/> wrapper for Camera nodes
/// </summary>
[System.Serializable]
public class ZCamera
{
    public Vector2 clip;
    public Vector2 fov;

    public int data_ptr;
}

/// <summary>
/// <see cref="ZNode"/> wrapper for Display nodes
/// </summary>
[System.Serializable]
public class ZDisplay
{
    public Vector2 resolution;
    public Vector3 clear_color;

    public int data_ptr;
}
