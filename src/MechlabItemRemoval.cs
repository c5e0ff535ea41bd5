using UnityEngine;
using UnityEngine.UI;

// This is how items are removed from slots
public class MechlabItemRemoval : MonoBehaviour
{
    private Image main;
    private float height; // Assumed by start
    private float maxHeight;

    // Start is called before the first frame update
    void Start()
    {
        main = gameObject.GetComponent<Image>();

        height = main.rectTransform.rect.height;
        maxHeight = height;

        Button b = main.gameObject.GetComponent<Button>();
        if (b != null)
        {
            // The button and raycasts are removed so a row that is collapsing can't be clicked
            // again.
            b.onClick.RemoveAllListeners();
            Destroy(b);
        }
        main.raycastTarget = false;
    }

    // Update is called once per frame
    void Update()
    {
        // Shrinks by 8 times the starting height per second, so any row collapses in about 0.125
        // s.
        height = Mathf.MoveTowards(height, 0, (Time.deltaTime * (maxHeight * 8)));
        main.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

        if (height <= 0)
        {
            Destroy(gameObject);
        }
    }
}
