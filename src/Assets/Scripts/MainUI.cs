/*
 * Each frame, Update reads Main.reader and uses its network and world to move the stage and to
 * swap between the mechlab and the player's HUD parts. All of these hang off the MainUI instance
 * that Awake stores in the static mainUI, and HudPart reads that field when it is constructed. The
 * mechlab pairs a layout diagram of the lab variant's criticals with an armor panel.
 * ArrangeCriticals reuses or creates one item per critical and location, and Stack lays the items
 * out by height, both right after each arrangement and again in every LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// The UI root: the mechlab while no world is loaded, the player's HUD parts while one is.
public class MainUI : MonoBehaviour
{
    public static MainUI mainUI;

    /// <summary>
    /// Built on first read and then shared; since the texture is 1x1, one SetPixel fills it, and
    /// Apply makes the change take effect.
    /// </summary>
    private static Texture2D _bogus;
    // Red fallback texture for missing texture manifests
    public static Texture2D bogus
    {
        get
        {
            if (_bogus == null)
            {
                _bogus = new Texture2D(1, 1);
                _bogus.name = "bogus";
                _bogus.SetPixel(0, 0, Color.red);
                _bogus.Apply();
            }
            return _bogus;
        }
    }

    public enum Stage
    {
        BackToMain,
        MultiplayerJoining,
        PrepareLaunch
    }
    public Stage stage;

    public Sprite sprite_lab_togglel_green;
    public Sprite sprite_lab_toggler_green;

    public MechLab mechLab;

    public HudPart weapons;
    public HudPart radarUI;
    public HudPart speedMeter;
    public TargetingHud targeting;

    void Awake()
    {
        // Must run before any HudPart is built, because HudPart parents its root under
        // mainUI.transform and HudPart.Destroy clears fields on mainUI.
        mainUI = this;
    }

    void Update()
    {
        Main main = Main.reader;
        // With no Main, nothing is updated and the stage and UI stay as they are.
        if (main == null)
        {
            return;
        }
        // A client connection that is running while at BackToMain moves the stage to
        // MultiplayerJoining. Any other stage, PrepareLaunch included, falls back to BackToMain
        // once the network is null or not running.
        if (stage == Stage.BackToMain && main.network != null && main.network.running && main.network.mode == NetBench.Mode.Client)
        {
            stage = Stage.MultiplayerJoining;
        }
        else if (stage != Stage.BackToMain && (main.network == null || !main.network.running))
        {
            stage = Stage.BackToMain;
        }
        // The mechlab exists only while no world is loaded; it is created once and then kept
        // across frames.
        if (main.world == null)
        {
            if (mechLab == null)
            {
                mechLab = new MechLab(transform);
            }
        }
        else
        {
            // Loading a world closes the lab, destroying its diagram and armor objects, and drops
            // the reference so a later return to no world builds a fresh one.
            if (mechLab != null)
            {
                mechLab.Close();
                mechLab = null;
            }
            Mech player = main.playerMech;
            // Each HUD part is built once, for the player present at that time. A part cleared by
            // HudPart.Destroy is null on the next Update and is rebuilt there for the current
            // player.
            if (player != null)
            {
                if (weapons == null) weapons = new HudPart(player, "Weapons");
                if (radarUI == null) radarUI = new HudPart(player, "Radar");
                if (speedMeter == null) speedMeter = new HudPart(player, "Speed");
                if (targeting == null) targeting = new TargetingHud(player);
            }
        }
    }

    void LateUpdate()
    {
        // Restacks every column after all Updates of the frame, so heights that changed since the
        // last ArrangeCriticals are laid out again.
        if (mechLab != null)
        {
            mechLab.diagram.Stack();
        }
    }

    // A HUD element following one mech; Destroy() drops it so that it is rebuilt for the current player.
    public class HudPart
    {
        public Mech owner;
        GameObject root;

        public HudPart(Mech owner, string name)
        {
            this.owner = owner;
            root = new GameObject(name);
            // Reads the static mainUI, so a part can only be built after MainUI.Awake has run.
            root.transform.SetParent(mainUI.transform);
        }

        public void Destroy()
        {
            // Clears whichever of mainUI's four HUD fields holds this part; that null is what
            // makes Update create a new part.
            Object.Destroy(root);
            if (mainUI.weapons == this) mainUI.weapons = null;
            if (mainUI.radarUI == this) mainUI.radarUI = null;
            if (mainUI.speedMeter == this) mainUI.speedMeter = null;
            if (mainUI.targeting == this) mainUI.targeting = null;
        }
    }

    public class TargetingHud : HudPart
    {
        public TargetingHud(Mech owner) : base(owner, "Targeting")
        {
        }

        public Mech mechOwner
        {
            get { return owner; }
        }
    }

    public class RadarIcon
    {
        public RadarIcon(Mech owner)
        {
        }
    }

    public class MechLab
    {
        public MechlabLayoutDiagram diagram;
        public MechlabArmorUI armorUI;

        public MechLab(Transform parent)
        {
            // The diagram is built from Main.lastMechlabVariant, and armorUI gets it as labMech
            // before its sliders are refreshed.
            diagram = new MechlabLayoutDiagram(Main.lastMechlabVariant, parent);
            armorUI = MechlabArmorUI.Create();
            armorUI.transform.SetParent(parent);
            armorUI.labMech = diagram;
            armorUI.RefreshPointsSliders();
        }

        public void Close()
        {
            // Destroying the diagram's root also removes its columns and items, because they are
            // its children in the hierarchy.
            Object.Destroy(diagram.root.gameObject);
            Object.Destroy(armorUI.gameObject);
        }
    }

    // The critical slots of the variant in the lab: one column per location, items stacked in slot order.
    public class MechlabLayoutDiagram
    {
        /// <summary>
        /// Height of one critical slot; an item taking 3 slots in a location is 60 units tall.
        /// </summary>
        public const float slotHeight = 20f;
        public Variant subject;
        /// <summary>
        /// One item per pair of critical and location, kept across rearrangements and found by a
        /// linear search.
        /// </summary>
        public LinkedList<CriticalLabItem> items = new LinkedList<CriticalLabItem>();
        public RectTransform root;
        public Dictionary<Critical.MechPart, RectTransform> columns = new Dictionary<Critical.MechPart, RectTransform>();

        public MechlabLayoutDiagram(Variant subject, Transform parent)
        {
            this.subject = subject;
            root = NewRect("Diagram", parent);
            // Eight locations in a fixed order; column i sits at x = i * 140, so LegR, the eighth
            // at i = 7, sits at 980.
            Critical.MechPart[] parts = { Critical.MechPart.Head, Critical.MechPart.TorsoL, Critical.MechPart.TorsoC, Critical.MechPart.TorsoR, Critical.MechPart.ArmL, Critical.MechPart.ArmR, Critical.MechPart.LegL, Critical.MechPart.LegR };
            for (int i = 0; i < parts.Length; i++)
            {
                RectTransform column = NewRect(parts[i].ToString(), root);
                column.anchoredPosition = new Vector2(i * 140f, 0f);
                columns[parts[i]] = column;
                ArrangeCriticals(parts[i], null);
            }
        }

        // Puts an item for each critical taking slots in the location into its column, in the order the variant holds them
        public void ArrangeCriticals(Critical.MechPart part, Critical changed)
        {
            RectTransform column = columns[part];
            foreach (Critical c in subject.criticals)
            {
                // mechPart is tested as a bit mask, so a critical spread over several locations
                // gets an item in each. A critical that takes zero slots in a location, such as an
                // engine-stored heat sink, gets no item there.
                if ((c.mechPart & part) != 0 && CriticalLabItem.Slots(c, part) > 0)
                {
                    CriticalLabItem item = null;
                    // Reuses the item already made for this critical and location, so calling this
                    // again does not duplicate items.
                    foreach (CriticalLabItem i in items)
                    {
                        if (i.critical == c && i.part == part)
                        {
                            item = i;
                            break;
                        }
                    }
                    if (item == null)
                    {
                        item = new CriticalLabItem(c, part);
                        items.AddLast(item);
                    }
                    // worldPositionStays false keeps the item's local layout. Moving each matched
                    // item to the end of the column leaves them in the order subject.criticals
                    // lists them.
                    item.main.transform.SetParent(column, false);
                    item.main.transform.SetAsLastSibling();
                    // Height is crits * slotHeight; for example, 2 slots give 40.
                    item.main.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, item.crits * slotHeight);
                    item.Refresh();
                }
            }
            // Lays out the new heights at once instead of waiting for the next LateUpdate.
            Stack();
        }

        // Places each column's children top-down by their heights (items being removed shrink away)
        public void Stack()
        {
            foreach (RectTransform column in columns.Values)
            {
                // y adds up the heights of the earlier siblings: children 40 and 20 tall sit at 0
                // and -40, and a third child sits at -60.
                float y = 0f;
                foreach (Transform child in column)
                {
                    RectTransform rt = child as RectTransform;
                    rt.anchoredPosition = new Vector2(0f, -y);
                    y += rt.rect.height;
                }
            }
        }
    }

    // One item in the mechlab diagram
    public class CriticalLabItem
    {
        public Critical critical;
        public Critical.MechPart part;
        public Image main;
        public Text label, crt, ton;

        public CriticalLabItem(Critical critical, Critical.MechPart part)
        {
            this.critical = critical;
            this.part = part;
            // Made without a parent; ArrangeCriticals later moves it into its column.
            main = NewRect("Item", null).gameObject.AddComponent<Image>();
            main.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 130f);
            // The listener sets the owner to null on the critical passed to this constructor.
            main.gameObject.AddComponent<Button>().onClick.AddListener(() => critical.owner = null);
            label = NewRect("Label", main.transform).gameObject.AddComponent<Text>();
            crt = NewRect("Crits", main.transform).gameObject.AddComponent<Text>();
            ton = NewRect("Tons", main.transform).gameObject.AddComponent<Text>();
        }

        public CriticalBlueprint blueprint { get { return critical.blueprint; } }
        /// <summary>
        /// Recomputed from the blueprint on every read, so it follows the current state of the
        /// variant.
        /// </summary>
        public int crits { get { return Slots(critical, part); } }
        public float weight { get { return critical.weight; } }

        // Slots a critical takes in a location (none for heat sinks stored in the engine)
        public static int Slots(Critical c, Critical.MechPart part)
        {
            // Engine-stored heat sinks take 0 slots, so ArrangeCriticals makes no item for them.
            // Any other critical asks its blueprint how many slots it needs in this location for
            // the critical's own variant.
            return c.engineStoredHeatsink ? 0 : c.blueprint.CriticalsNeeded(part, c.ownerVariant);
        }

        public void Refresh()
        {
            // Engine heat sinks get the prefix "Engine " in front of the blueprint name.
            label.text = (critical.engineHeatsink ? "Engine " : "") + blueprint.name;
            crt.text = crits.ToString();
            ton.text = weight.ToString();
        }
    }

    static RectTransform NewRect(string name, Transform parent)
    {
        // SetParent with false keeps the local values, and a null parent leaves the object at the
        // scene root.
        RectTransform rt = new GameObject(name).AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        return rt;
    }
}
