using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Editor for per-location armor points of the lab mech's variant. Torso locations have separate
/// front and rear sliders.
/// </summary>
public class MechlabArmorUI : MonoBehaviour
{
    // Important references
    public MainUI.MechlabLayoutDiagram labMech;
    public Text armorTonsLabel;
    public Text armorPointsLabel;
    public Text unassignedPoints;
    public RectTransform main;
    public RectTransform largeLabel;
    public RectTransform doubleLabel;
    public RectTransform partLabels;
    public RectTransform partSimple;
    public RectTransform partTorso;

    // All the sliders, front side and rear side of all the armor spaces
    public NumericSlider head,
        torsoLeft,
        torsoCenter,
        torsoRight,
        torsoLeftB,
        torsoCenterB,
        torsoRightB,
        armLeft,
        armRight,
        legLeft,
        legRight;

    // Start is called before the first frame update
    void Start()
    {
        SetUp();
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    // Initializes MechlabArmorUI via a prefab
    public static MechlabArmorUI Create( )
    {
        // Throws if the prefab is missing from Resources or lacks this component.
        MechlabArmorUI ui = Instantiate(Resources.Load("UIPrefabs/Mechlab HTAL") as GameObject).GetComponent<MechlabArmorUI>();
        // Start calls SetUp as well. The _began guard keeps the parts from being cloned twice and
        // the handlers from being added twice.
        ui.SetUp();
        return ui;
    }

    private bool _began = false;

    public void SetUp()
    {
        if (!_began)
        {
            // === Center Torso prep ===
            GameObject centerT = Instantiate(partTorso.gameObject, partTorso.parent);
            torsoCenter = Main.FindByName(centerT.transform, "Front").gameObject.GetComponent<NumericSlider>();
            torsoCenterB = Main.FindByName(centerT.transform, "Rear").gameObject.GetComponent<NumericSlider>();

            Text cLoc = Main.FindByName(centerT.transform, "Location").gameObject.GetComponent<Text>();
            Text cMax = Main.FindByName(centerT.transform, "Max").gameObject.GetComponent<Text>();

            cLoc.text = "Center Torso";

            // === Right Torso prep ===
            GameObject rightT = Instantiate(partTorso.gameObject, partTorso.parent);

            torsoRight = Main.FindByName(rightT.transform, "Front").gameObject.GetComponent<NumericSlider>();
            torsoRightB = Main.FindByName(rightT.transform, "Rear").gameObject.GetComponent<NumericSlider>();

            Text rLoc = Main.FindByName(rightT.transform, "Location").gameObject.GetComponent<Text>();
            Text rMax = Main.FindByName(rightT.transform, "Max").gameObject.GetComponent<Text>();

            rLoc.text = "Right Torso";

            // === Left Arm prep ===
            GameObject lArm = Instantiate(partSimple.gameObject, partTorso.parent);

            armLeft = Main.FindByName(lArm.transform, "Slider").gameObject.GetComponent<NumericSlider>();

            Text laLoc = Main.FindByName(lArm.transform, "Location").gameObject.GetComponent<Text>();
            Text laMax = Main.FindByName(lArm.transform, "Max").gameObject.GetComponent<Text>();

            laLoc.text = "Left Arm";

            // === Right Arm prep ===
            GameObject rArm = Instantiate(partSimple.gameObject, partTorso.parent);

            armRight = Main.FindByName(rArm.transform, "Slider").gameObject.GetComponent<NumericSlider>();

            Text raLoc = Main.FindByName(rArm.transform, "Location").gameObject.GetComponent<Text>();
            Text raMax = Main.FindByName(rArm.transform, "Max").gameObject.GetComponent<Text>();

            raLoc.text = "Right Arm";

            // === Left Leg prep ===
            GameObject lLeg = Instantiate(partSimple.gameObject, partTorso.parent);

            legLeft = Main.FindByName(lLeg.transform, "Slider").gameObject.GetComponent<NumericSlider>();

            Text llLoc = Main.FindByName(lLeg.transform, "Location").gameObject.GetComponent<Text>();
            Text llMax = Main.FindByName(lLeg.transform, "Max").gameObject.GetComponent<Text>();

            llLoc.text = "Left Leg";

            // === Right Leg prep ===
            GameObject rLeg = Instantiate(partSimple.gameObject, partTorso.parent);

            legRight = Main.FindByName(rLeg.transform, "Slider").gameObject.GetComponent<NumericSlider>();

            Text rlLoc = Main.FindByName(rLeg.transform, "Location").gameObject.GetComponent<Text>();
            Text rlMax = Main.FindByName(rLeg.transform, "Max").gameObject.GetComponent<Text>();

            rlLoc.text = "Right Leg";

        // === Add change events ===
            head.EitherChangeDelegate += () => PointsChanged( Critical.ArmorPointLocation.Head, head );
            torsoCenter.EitherChangeDelegate += () => PointsChanged(Critical.ArmorPointLocation.TorsoC, torsoCenter);
            torsoCenterB.EitherChangeDelegate += () => PointsChanged(Critical.ArmorPointLocation.TorsoC_B, torsoCenterB );
            torsoLeft.EitherChangeDelegate += () => PointsChanged(Critical.ArmorPointLocation.TorsoL, torsoLeft);
            torsoLeftB.EitherChangeDelegate += () => PointsChanged(Critical.ArmorPointLocation.TorsoL_B, torsoLeftB );
            torsoRight.EitherChangeDelegate += () => PointsChanged(Critical.ArmorPointLocation.TorsoR, torsoRight);
            torsoRightB.EitherChangeDelegate += () => PointsChanged(Critical.ArmorPointLocation.TorsoR_B, torsoRightB );
            armRight.EitherChangeDelegate += () => PointsChanged( Critical.ArmorPointLocation.ArmR, armRight );
            armLeft.EitherChangeDelegate += () => PointsChanged( Critical.ArmorPointLocation.ArmL, armLeft );
            legRight.EitherChangeDelegate += () => PointsChanged( Critical.ArmorPointLocation.LegR, legRight );
            legLeft.EitherChangeDelegate += () => PointsChanged( Critical.ArmorPointLocation.LegL, legLeft );


            // -- Adjust some things to make them appear different colored
            ChangeArrowSprite( head ); 

            ChangeArrowSprite( torsoLeft );
            ChangeArrowSprite( torsoLeftB );

            ChangeArrowSprite( torsoRight );
            ChangeArrowSprite( torsoRightB );

            ChangeArrowSprite( torsoCenter );
            ChangeArrowSprite( torsoCenterB );

            ChangeArrowSprite( armRight );
            ChangeArrowSprite( armLeft );

            ChangeArrowSprite( legLeft );
            ChangeArrowSprite( legRight );

            _began = true;
        }
    }

    /// <summary>
    /// Gives both arrows the green sprites and fixes the slider height at 9 and each arrow width at
    /// 5.
    /// </summary>
    private static void ChangeArrowSprite( NumericSlider sld )
    {
        sld.decrease.GetComponent<Image>().sprite = MainUI.mainUI.sprite_lab_togglel_green;
        ( sld.transform as RectTransform ).SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, 9 );


        sld.decrease.GetComponent<LayoutElement>().preferredWidth = 5;

        sld.valueLabel.verticalOverflow = VerticalWrapMode.Overflow;
        sld.increase.GetComponent<Image>().sprite = MainUI.mainUI.sprite_lab_toggler_green;

        sld.increase.GetComponent<LayoutElement>().preferredWidth = 5;
    }

    /// <summary>
    /// Reads 0 without a lab mech. The setter writes and refreshes the labels only when the value
    /// actually changes.
    /// </summary>
    public float armorTons
    {
        get
        {
            if (labMech != null)
            {
                return labMech.subject.armorTons;
            }
            return 0;
        }
        set
        {
            if (labMech != null && value != labMech.subject.armorTons)
            {
                labMech.subject.armorTons = value;
                UpdateArmorLabel();
            }
        }
    }

    // This is the current mech variant
    public Variant variant
    {
        get
        {
            if (labMech != null)
            {
                return labMech.subject;
            }
            return null;
        }
    }

    // Sets up a slider's values based on the current variant armor distribution and a single part's armor
    private void EstablishMaxArmorPoints( Critical.ArmorPointLocation part )
    {
        NumericSlider slider = null;
        // Front and rear of a torso share one budget, so one side's maximum is the part's
        // allowance minus the other side.
        float tiedValues = 0;

        //... big boring switch
        switch (part)
        {
            case Critical.ArmorPointLocation.Head:
                slider = head;
                break;
            case Critical.ArmorPointLocation.TorsoC:
                slider = torsoCenter;
                tiedValues = variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoC_B);
                break;
            case Critical.ArmorPointLocation.TorsoC_B:
                slider = torsoCenterB;
                tiedValues = variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoC);
                break;
            case Critical.ArmorPointLocation.TorsoL:
                slider = torsoLeft;
                tiedValues = variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoL_B);
                break;
            case Critical.ArmorPointLocation.TorsoL_B:
                slider = torsoLeftB;
                tiedValues = variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoL);
                break;
            case Critical.ArmorPointLocation.TorsoR:
                slider = torsoRight;
                tiedValues = variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoR_B);
                break;
            case Critical.ArmorPointLocation.TorsoR_B:
                slider = torsoRightB;
                tiedValues = variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoR);
                break;
            case Critical.ArmorPointLocation.ArmL:
                slider = armLeft;
                break;
            case Critical.ArmorPointLocation.ArmR:
                slider = armRight;
                break;
            case Critical.ArmorPointLocation.LegL:
                slider = legLeft;
                break;
            case Critical.ArmorPointLocation.LegR:
                slider = legRight;
                break;
        }

        // If we're using these values, establish them
        if (slider != null && variant != null)
        {
            // Example: allowance 30 and rear 9.5 give 20.5, which rounds up to a front maximum of
            // 21.
            slider.maxValue = Mathf.CeilToInt( variant.MaxAllowedArmorPoints( part ) - tiedValues);
        }
    }

    public void PointsChanged( Critical.ArmorPointLocation armorPart, NumericSlider fromSlider )
    {
        // Emergency right away: the maximum value of a slider might've changed
        this.EstablishMaxArmorPoints( armorPart );


        // Get our previous armor, get our unassigned armor
        float prev = variant.GetArmor_Total( armorPart );
        float unassigned = variant.GetArmor_Total( Critical.ArmorPointLocation.None );

        // Assume viability
        bool doArmorChange = true;
        // A positive change draws from the unassigned (None) pool. Example: prev 10, slider 14,
        // pool 3 is rejected; with pool 5, the pool drops to 1.
        float change = fromSlider.numValue - prev;

        // Do our unassigned points need to change?
        if (change > 0)
        {
            // Fails if not enough is available
            if (unassigned < change || fromSlider.numValue > fromSlider.maxValue)
            {
                doArmorChange = false;
            }
            // Otherwise, modify the unassigned points
            else
            {
                variant.SetArmor_Total(Critical.ArmorPointLocation.None, unassigned - change);
                UpdateUnassignedLabel();
            }
        }
        else if (change < 0)
        {
            // Remove those points. It's the law:
            variant.SetArmor_Total(Critical.ArmorPointLocation.None, unassigned - change);
            UpdateUnassignedLabel();
        }

        // If we have success changing armor, do the thing!
        if (doArmorChange)
        {
            variant.SetArmor_Total( armorPart, fromSlider.numValue);
        }
        // Fuggetaboutit.
        else
        {
            // A rejected change puts the slider back to the previous total, rounded up.
            fromSlider.numValueRaw = Mathf.CeilToInt(prev);
        }
    }

    // --- Buttons ---
    // Add/Remove Armor tons
    public void Button_AddArmorTons()
    {
        if (labMech != null)
        {
            // Armor tonnage moves in half-ton steps.
            armorTons += 0.5f;
        }
    }
    public void Button_RemArmorTons()
    {
        if (labMech != null) {
            armorTons -= 0.5f;
        }
    }

    private void UpdateArmorLabel()
    {
        if (armorTonsLabel != null)
        {
            armorTonsLabel.text = armorTons.ToString() + " Tons";
        }

        if (armorPointsLabel != null && labMech != null)
        {
            int totalAmount = 0;

            foreach( var kvp in labMech.subject.armor )
            {
                // Each location is rounded up before summing, so 2.5 plus 2.5 shows 6. Every entry
                // is counted, including the None pool when present.
                totalAmount += Mathf.CeilToInt( kvp.Value.total );
            }

            armorPointsLabel.text = totalAmount.ToString() + " Pts";
        }

        UpdateUnassignedLabel();
    }

    private void UpdateUnassignedLabel()
    {
        if (unassignedPoints != null && labMech != null && labMech.subject.armor.ContainsKey( Critical.ArmorPointLocation.None ) )
        {
            // Shows the pool's raw float total, without the rounding the sliders use.
            unassignedPoints.text = labMech.subject.armor[Critical.ArmorPointLocation.None].total.ToString() + " Pts";
        }
    }

    // Refresh layout
    public void RefreshPointsSliders( )
    {
        // Sliders show each location rounded up, matching the revert in PointsChanged.
        head.numValueRaw = Mathf.CeilToInt( variant.GetArmor_Total( Critical.ArmorPointLocation.Head ) );

        torsoCenter.numValueRaw = Mathf.CeilToInt( variant.GetArmor_Total( Critical.ArmorPointLocation.TorsoC) );
        torsoCenterB.numValueRaw = Mathf.CeilToInt( variant.GetArmor_Total( Critical.ArmorPointLocation.TorsoC_B) );

        torsoLeft.numValueRaw = Mathf.CeilToInt(variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoL));
        torsoLeftB.numValueRaw = Mathf.CeilToInt(variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoL_B));

        torsoRight.numValueRaw = Mathf.CeilToInt(variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoR));
        torsoRightB.numValueRaw = Mathf.CeilToInt(variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoR_B));

        armLeft.numValueRaw = Mathf.CeilToInt(variant.GetArmor_Total(Critical.ArmorPointLocation.ArmL));
        armRight.numValueRaw = Mathf.CeilToInt(variant.GetArmor_Total(Critical.ArmorPointLocation.ArmR));

        legRight.numValueRaw = Mathf.CeilToInt(variant.GetArmor_Total(Critical.ArmorPointLocation.LegR));
        legLeft.numValueRaw = Mathf.CeilToInt(variant.GetArmor_Total(Critical.ArmorPointLocation.LegL));
        UpdateArmorLabel();
    }

    // --- Auto Armor place! ---
    public void AutoDistributeArmor( )
    {
        if ( variant != null )
        {
            variant.AutoDistributeArmorPoints( );
            RefreshPointsSliders( );
            UpdateUnassignedLabel();
        }
    }
}
