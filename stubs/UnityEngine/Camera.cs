// Stand-in for Unity's Camera (a real perspective projection from its transform; nothing is drawn): see README.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        public float fieldOfView = 60f;
        public Color backgroundColor;

        public Camera()
        {
            cameras.Add(this);
        }

        // The first enabled camera on an active GameObject tagged "MainCamera".
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => c == null);
                return cameras.Find(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
            }
        }

        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
        public float aspect { get { return (float)pixelWidth / pixelHeight; } }

        // position.z is the distance in front of the camera, as in Unity.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * position.z;
            float x = (position.x / pixelWidth * 2f - 1f) * halfHeight * aspect;
            float y = (position.y / pixelHeight * 2f - 1f) * halfHeight;
            return transform.position + transform.right * x + transform.up * y + transform.forward * position.z;
        }
    }
}
