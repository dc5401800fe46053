using UnityEngine;

namespace DragonWars
{
    // A clam that opens while the camera is close and the scenery is quiet.
    public class ShellClam : MonoBehaviour
    {
        public FoeModel model;
        private bool open;

        private void Update()
        {
            Camera cam = Camera.main;
            if (cam == null || model == null) return;
            // 11.56 is 3.4 squared, so this means within 3.4 units; comparing squared lengths
            // skips a square root.
            bool near = Scenery.Quiet && (cam.transform.position - transform.position).sqrMagnitude < 11.56f;
            // Open is called only when the state changes, not every frame.
            if (near == open) return;
            open = near;
            model.Open(near);
        }
    }
}
