/*
 * Each frame, copies the host Folk's cheer and walk state onto its FoeModel. A change in cheering
 * switches the cheer pose and then makes the child named Model hop. Walking changes reach
 * SetWalking only when they differ from the last value sent and the NPC is not cheering.
 */
using UnityEngine;

namespace DragonWars
{
    /// Drives a FoeModel's animation from its host Folk's motion (walk <-> idle).
    public class NpcClipDriver : MonoBehaviour
    {
        public FoeModel fm;            // the plugged-in animated stand-in
        public Scenery.Folk folk;      // the host
        bool was;
        bool cheered;

        void Update()
        {
            // Both references must be assigned from outside; until then the driver does nothing.
            if (fm == null || folk == null) return;

            // cheer: hop + raised arms
            if (folk.IsCheering != cheered)
            {
                cheered = folk.IsCheering;
                // The holder is found on the first cheer change and its resting height saved.
                // Without a child named Model, Cheer still runs but there is no hop.
                if (holder == null)
                {
                    holder = transform.Find("Model");
                    if (holder != null) baseY = holder.localPosition.y;
                }
                // The low 8 bits of the instance id give a phase from 0 to 2.55, so neighbouring
                // NPCs do not move in step.
                fm.Cheer(cheered, (GetInstanceID() & 255) * 0.01f);
                if (!cheered && holder != null)
                    holder.localPosition = new Vector3(holder.localPosition.x, baseY, holder.localPosition.z);
            }
            if (cheered && holder != null)
            {
                // The absolute sine gives a hop from 0 to 0.22 units, about two hops per second.
                float h = Mathf.Abs(Mathf.Sin(Time.time * 6.5f + (GetInstanceID() & 255) * 0.1f)) * 0.22f;
                holder.localPosition = new Vector3(holder.localPosition.x, baseY + h, holder.localPosition.z);
            }

            // While cheering, walking changes are held back; one that differs is sent on the first
            // frame after the cheer ends.
            if (cheered) return;
            if (folk.walking == was) return;
            was = folk.walking;
            fm.SetWalking(was);
        }

        Transform holder;
        float baseY;
    }
}
