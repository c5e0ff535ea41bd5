/*
 * Makes this object a backdrop that follows the camera. At start it turns off its mesh colliders
 * and gives the meshes beside the "horscroll" child a scrolling unlit shader, then each frame it
 * moves to the main camera.
 */
using UnityEngine;

public class Horizon : MonoBehaviour
{
	void Start ()
    {
        Transform scroller = Main.FindByName(this.transform, "horscroll");

        Main.DisableAllMeshColliders(this.transform);

        if (scroller != null)
        {
            // The loop covers every child of the scroller's parent, the scroller included.
            foreach (Transform t in scroller.parent)
            {
                MeshRenderer r = t.gameObject.GetComponent<MeshRenderer>();

                if (r != null && r.materials != null)
                {
                    foreach (Material m in r.materials)
                    {
                        m.shader = Shader.Find("UnMech3/Effects/UnlitScroll");
                        // One lower than before, so these materials draw just ahead of others that
                        // share their old queue.
                        m.renderQueue -= 1;
                    }
                }
            }
        }
    }
	
	void Update ()
    {
        
	}

    void LateUpdate()
    {
        Camera cam = Camera.main;
        if (cam != null)
        {
            // LateUpdate runs after every Update, so camera moves made in Update are already
            // applied.
            this.transform.position = cam.transform.position;

            this.transform.localScale = (Vector3.one * 0.55f);
        }
    }
}
