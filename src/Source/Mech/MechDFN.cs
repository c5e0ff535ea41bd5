using UnityEngine;

/// <summary>
/// Mech's .dfn file
/// </summary>
/// <remarks>Only a portion of data is brought here</remarks>
[System.Serializable]
public class ZMechDFN
{
    /// <summary>
    /// Standing animation name
    /// </summary>
    public string anim_stand;
    /// <summary>
    /// Stepping animation name
    /// </summary>
    public string anim_step;
    /// <summary>
    /// Walking animation name
    /// </summary>
    public string anim_walk;
    /// <summary>
    /// Trotting animation name
    /// </summary>
    public string anim_trot;
    /// <summary>
    /// Running animation name
    /// </summary>
    public string anim_run;

    /// <summary>
    /// Mech chassis. Only used by Dropping... other movement styles not implemented yet
    /// </summary>
    public bool chicken;

    /// <summary>
    /// Torso rotation limits in all directions
    /// </summary>
    public Vector3 torso_limits;

    /// <summary>
    /// Chest camera settings
    /// </summary>
    public ZMechDFNCamera attachCamera;

    /// <summary>
    /// Mech chassis. Guessed from json name
    /// </summary>
    public Mech.Chassis chassis;

    SimpleJSON.JSONNode _data;

    /// <summary>
    /// Maximum turning rate (per second)
    /// </summary>
    public float max_turn_rate;
    /// <summary>
    /// Torso acceleration angle (per second)
    /// </summary>
    public float accel_rate;
    /// <summary>
    /// Torso deceleration angle (per second)
    /// </summary>
    public float decel_rate;
    /// <summary>
    /// Maximum mech mass. Used when determining, who should move
    /// </summary>
    public float max_mass;

    public string anim_fallf;
    public string anim_fallb;
    public string anim_getupf;
    public string anim_getupb;
    public string anim_collapser;

    /// <summary>
    /// Process runs only when a new, non-null node is assigned. Assigning null keeps the old data,
    /// and assigning the same reference again does not reprocess.
    /// </summary>
    public SimpleJSON.JSONNode data { get { return _data; } set { if (value != this._data && value != null) { this._data = value; Process(); } } }

    /// <summary>
    /// Expects the dfn content at data[0]. chassis must be set before data is assigned, because the
    /// fall and get-up names are built from it. Apart from max_mass, every path read here must
    /// exist, since indexing a null result throws.
    /// </summary>
    void Process()
    {
        attachCamera = new ZMechDFNCamera();
        SimpleJSON.JSONNode root = data[0];
        attachCamera.dist = ZRDnode(root, "camera/attach/dist")[0];
        SimpleJSON.JSONNode v = ZRDnode(root, "camera/attach/desired_pos");
        attachCamera.desired_pos.x = v[0];
        attachCamera.desired_pos.y = v[1];
        attachCamera.desired_pos.z = v[2];
        // Reflecting across Vector3.right negates only x, e.g. (1, 2, 3) becomes (-1, 2, 3).
        if (Main.mirrorData)
        {
            attachCamera.desired_pos = Vector3.Reflect(attachCamera.desired_pos, Vector3.right);
        }
        attachCamera.look_limits = new ZMechDFNCamLookLimits();
        v = ZRDnode(root, "camera/attach/look_limits");
        attachCamera.look_limits.up = GIndex(v, "up")[0];
        attachCamera.look_limits.down = GIndex(v, "down")[0];
        attachCamera.look_limits.left = GIndex(v, "left")[0];
        attachCamera.look_limits.right = GIndex(v, "right")[0];
        max_turn_rate = GIndex(data[0], "max_turn_rate")[0];
        accel_rate = GIndex(data[0], "accel_rate")[0];
        decel_rate = GIndex(data[0], "decel_rate")[0];
        max_turn_rate = GIndex(data[0], "max_turn_rate")[0];
        // A missing max_mass is logged and leaves the previous value, which is 0 on a fresh
        // object.
        try
        {
            max_mass = GIndex(data[0], "max_mass")[0];
        }
        catch
        {
            Debug.LogError("Given mech chassis does not contain a weight entry in the original dfn file!");
        }
        anim_stand = ZRDnode(root, "animations/motion/stand/anim")[0];
        anim_step = ZRDnode(root, "animations/motion/step/anim")[0];
        anim_walk = ZRDnode(root, "animations/motion/walk/anim")[0];
        anim_trot = ZRDnode(root, "animations/motion/trot/anim")[0];
        anim_run = ZRDnode(root, "animations/motion/run/anim")[0];
        chicken = ZRDnode(root, "chicken")[0];
        torso_limits = ZRDnode(root, "torso_limits");
        // These names come from the chassis enum name, not from the dfn. A chassis named Abc gives
        // abc_fallb, abc_getupf and so on.
        string lc = chassis.ToString().ToLowerInvariant();
        anim_fallb = lc + "_fallb";
        anim_fallf = lc + "_fallf";
        anim_getupb = lc + "_getupb";
        anim_getupf = lc + "_getupf";
        anim_collapser = lc + "_collapser";
    }

    /// <summary>
    /// Get one of json nodes present inside .dfn file
    /// </summary>
    /// <param name="node">root node</param>
    /// <param name="path">node path, using forward slash as a delimiter</param>
    /// <returns></returns>
    public static SimpleJSON.JSONNode ZRDnode(SimpleJSON.JSONNode node, string path)
    {
        // Resolves one segment at a time, e.g. "camera/attach/dist" finds "camera", then recurses
        // with "attach/dist". Any missing segment makes the whole result null.
        SimpleJSON.JSONNode nodeFinal = null;
        char[] ch = new char[] { '/' };
        string[] s = path.Split(ch);
        // Split always returns at least one element, so an empty path looks up the name "".
        if (s.Length > 0)
        {
            SimpleJSON.JSONNode n = GIndex(node, s[0]);
            if (n != null)
            {
                if (s.Length == 1)   //last item, we lose the last '/'
                {
                    nodeFinal = n;
                }
                else
                {
                    // Skips the segment and its slash, e.g. "camera/attach/dist" becomes
                    // "attach/dist".
                    nodeFinal = ZRDnode(n, path.Substring(s[0].Length + 1));
                }
            }
        }
        return nodeFinal;
    }

    /// <summary>
    /// quote in mechdfn example code
    /// "in cases where there are multiple same-named nodes, the first index is always 0."
    /// so, double guessing required here
    /// </summary>
    /// <param name="node">parent json node</param>
    /// <param name="name">requested node name</param>
    /// <returns></returns>
    public static SimpleJSON.JSONNode GIndex(SimpleJSON.JSONNode node, string name)
    {
        // Children form a flat list alternating name and value. The value is the element right
        // after the first matching name, e.g. ["dist", 5, "pos", [..]] with "pos" returns element
        // 3. Later duplicates are ignored, and a null node or absent name gives null.
        SimpleJSON.JSONNode nodeFinal = null;

        int index = -1;
        if (node != null)
        {
            int itr__ = 0;
            foreach (SimpleJSON.JSONNode i in node)
            {
                if (i == name)
                {
                    index = itr__ + 1;  //+1 for var name
                    break;
                }
                itr__++;
            }
            if (index != -1)
            {
                nodeFinal = node[index];
            }
        }

        return nodeFinal;
    }
}

/// <summary>
/// Attached camera position settings
/// </summary>
[System.Serializable]
public class ZMechDFNCamera
{
    /// <summary>
    /// Attached camera distance
    /// </summary>
    public float dist;
    /// <summary>
    /// Attached camera position
    /// </summary>
    public Vector3 desired_pos;
    /// <summary>
    /// Angle limit representations for the attached camera
    /// </summary>
    public ZMechDFNCamLookLimits look_limits;
}

/// <summary>
/// Attached camera look limits
/// </summary>
[System.Serializable]
public class ZMechDFNCamLookLimits
{
    public float up;
    public float down;
    public float left;
    public float right;
}
