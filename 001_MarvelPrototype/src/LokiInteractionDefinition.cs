/*
 * Attaches a scene component of type T to the host and runs the start callback on it. If the
 * callback returns false or throws, the scene is canceled and destroyed, null is returned, and one
 * warning is logged per scene type. Subclasses supply a maximum distance.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    public abstract class LokiInteractionDefinition : MarvelInteractionDefinition
    {
        internal abstract float MaxDistance {
            get;
        }

        internal static MarvelInteractionScene Create<T>(
            GameObject host,
            Func<T, bool> begin
        ) where T : MarvelInteractionScene {
            var scene = host.AddComponent<T>();
            try {
                if (begin(scene)) return scene;
            } catch (Exception error) {
                Launcher.WarnOnce(
                    "loki_scene_" + typeof(T).Name,
                    "Loki interaction canceled: " + error
                );
            }
            scene.Cancel();
            UnityEngine.Object.Destroy(scene);
            return null;
        }
    }
}
