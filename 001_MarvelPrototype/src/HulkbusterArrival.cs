/*
 * Create builds a root with four pods and a lifetime of 2.4 seconds. Each Update moves every pod
 * from a launch point above and beside its dock toward a dock point around the pilot, with each
 * pod starting later than the one before. The pods then shrink. The root destroys itself when time
 * runs out, the pilot stops or dies, or the battle ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    // Suit pods that fly in around the pilot and shrink away once docked.
    public sealed class HulkbusterArrival : MonoBehaviour
    {
        IronManController owner;
        float start;
        float end;
        readonly List<Transform> pods = new List<Transform>();

        internal static void Create(IronManController pilot)
        {
            GameObject root = new GameObject("Marvel_Hulkbuster_FiniteDeployment");
            HulkbusterArrival arrival = root.AddComponent<HulkbusterArrival>();
            arrival.owner = pilot;
            arrival.start = Time.time;
            arrival.end = Time.time + 2.4f;
            for (int index = 0; index < 4; index++)
            {
                GameObject pod = StarkAssets.Part("BusterPod", root.transform);
                podsAdd(arrival, pod.transform);
            }
        }

        static void podsAdd(HulkbusterArrival arrival, Transform pod)
        {
            arrival.pods.Add(pod);
        }

        void Update()
        {
            // This also covers the pilot being destroyed, which the implicit bool check catches.
            if (!owner || owner.Stopped || !owner.Self.Alive || !World.InBattle || Time.time >= end)
            {
                Destroy(gameObject);
                return;
            }
            float elapsed = Time.time - start;
            Vector3 forward = owner.Facing;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            for (int index = 0; index < pods.Count; index++)
            {
                if (!pods[index]) continue;
                // Even indices dock on the left and odd on the right; the first two sit high and
                // the last two low.
                float sign = index % 2 == 0 ? -1 : 1;
                Vector3 dock = owner.Self.Position + right * sign * (index < 2 ? 0.34f : 0.18f) * owner.Motor.Size + Vector3.up * (index < 2 ? 0.5f : -0.45f) * owner.Motor.Size - forward * 0.09f * owner.Motor.Size;
                Vector3 launch = dock + Vector3.up * (5f + index * 0.5f) + right * sign * 2.5f;
                // Each pod gets a later window; pod 0 uses 0.03–0.75 s and pod 3 uses 0.24–1.2 s.
                float arrive = IronManRules.Smooth(elapsed, 0.03f + index * 0.07f, 0.75f + index * 0.15f);
                pods[index].position = Vector3.Lerp(launch, dock, arrive);
                pods[index].rotation = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(0f, 0f, (1f - arrive) * sign * 35f);
                // Shrinking starts from about 1.05 s onward, and the scale never goes below 2% of
                // the motor size.
                HawkeyeAssets.WorldScale(pods[index], owner.Motor.Size * Mathf.Max(0.02f, 1f - IronManRules.Smooth(elapsed, 1.05f + index * 0.13f, 1.55f + index * 0.14f)));
            }
        }
    }
}
