/*
 * Binds a debug panel's toggle and three sliders to static settings on Main. Each control starts
 * from the current Main value, then writes back to Main and refreshes its label on every change.
 */
using UnityEngine;
using UnityEngine.UI;

using static AStar;

public class AllebexStuff : MonoBehaviour
{
    public Slider appliedTorsoTwist = null;
    public Slider torsoTwistMouseSens = null;
    public Slider inputTorsoTwist = null;
    public Toggle invertY = null;

    public Text appliedTorsoTwistText = null;
    public Text torsoTwistMouseSensText = null;
    public Text inputTorsoTwistText = null;
    public Text InvertY = null;

    void Start ()
    {
        if(invertY != null)
        {
            // The toggle only writes Main.invertY; later changes made to Main elsewhere are not
            // shown here.
            invertY.isOn = Main.invertY;
            invertY.onValueChanged.AddListener(delegate (bool whocares)
            {
                Main.invertY = invertY.isOn;
            });
        }

        if(appliedTorsoTwist != null)
        {
            appliedTorsoTwist.value = Main.appliedTorsoTwist;
            // The argument is ignored and the slider's value is read directly.
            appliedTorsoTwist.onValueChanged.AddListener(delegate (float whocares)
            {
                Main.appliedTorsoTwist = appliedTorsoTwist.value;
                if (appliedTorsoTwistText != null)
                {
                    appliedTorsoTwistText.text = appliedTorsoTwist.value.ToString();
                }
                
            });
        }

        if (torsoTwistMouseSens != null)
        {
            torsoTwistMouseSens.value = Main.torsoTwistMouseSens;
            torsoTwistMouseSens.onValueChanged.AddListener(delegate (float whocares)
            {
                Main.torsoTwistMouseSens = torsoTwistMouseSens.value;
                if (torsoTwistMouseSensText != null)
                {
                    torsoTwistMouseSensText.text = torsoTwistMouseSens.value.ToString();
                }
                

            });
        }

        // Despite its name, this slider reads and writes Main.throttleAcc.
        if (inputTorsoTwist != null)
        {
            inputTorsoTwist.value = Main.throttleAcc;
            inputTorsoTwist.onValueChanged.AddListener(delegate (float whocares)
            {
                Main.throttleAcc = inputTorsoTwist.value;
                if (inputTorsoTwistText != null)
                {
                    inputTorsoTwistText.text = inputTorsoTwist.value.ToString();
                }
                
            });
        }

        // The values were set before the listeners were added, so the labels would stay blank
        // until the first change; these lines fill them in now.
        if (appliedTorsoTwistText != null && appliedTorsoTwist != null)
        {
            appliedTorsoTwistText.text = appliedTorsoTwist.value.ToString();
        }

        if (torsoTwistMouseSensText != null && torsoTwistMouseSens != null)
        {
            torsoTwistMouseSensText.text = torsoTwistMouseSens.value.ToString();
        }

        if (inputTorsoTwistText != null && inputTorsoTwist != null)
        {
            inputTorsoTwistText.text = inputTorsoTwist.value.ToString(); 
        }
    }
    
    void Update ()
    {
        // Moving this object to the last sibling each frame keeps the panel drawn on top of its
        // sibling UI elements.
        transform.SetAsLastSibling();
    }
}
