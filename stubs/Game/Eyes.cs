// Stand-in for the game's googly eyes: an EyeSpawner on each unit's head spawns two GooglyEye copies of the eye
// prefab (open, dead, blink and startle looks as child objects) and enters them in the shared GooglyEyes list.
using System.Collections.Generic;
using UnityEngine;

public class GooglyEye : MonoBehaviour
{
    public enum EyeState { Open = 0, Blink = 1, Dead = 2, Startle = 3 }

    public GameObject open, dead, blink, startle;
    public EyeState currentEyeState;
    public Vector3 eyeTarget;

    // The prefab every spawner copies: a white with a pupil when open, a cross when dead.
    internal static GameObject Prefab()
    {
        var eye = new GameObject("GooglyEye");
        var e = eye.AddComponent<GooglyEye>();
        e.open = Part("Open", eye.transform, PrimitiveType.Sphere, Vector3.one * 0.1f);
        Part("Pupil", e.open.transform, PrimitiveType.Sphere, Vector3.one * 0.5f).transform.localPosition = new Vector3(0f, 0f, 0.35f);
        e.dead = Part("Dead", eye.transform, PrimitiveType.Quad, Vector3.one * 0.1f);
        e.blink = Part("Blink", eye.transform, PrimitiveType.Quad, Vector3.one * 0.1f);
        e.startle = Part("Startle", eye.transform, PrimitiveType.Sphere, Vector3.one * 0.12f);
        e.dead.SetActive(false); e.blink.SetActive(false); e.startle.SetActive(false);
        eye.SetActive(false);
        Object.DontDestroyOnLoad(eye);
        return eye;
    }

    static GameObject Part(string name, Transform parent, PrimitiveType shape, Vector3 scale)
    {
        GameObject g = GameObject.CreatePrimitive(shape);
        Object.DestroyImmediate(g.GetComponent<Collider>());
        g.name = name;
        g.transform.SetParent(parent, false);
        g.transform.localScale = scale;
        return g;
    }
}

public class GooglyEyes : MonoBehaviour
{
    public static GooglyEyes instance;
    public List<GooglyEye> eyes = new List<GooglyEye>();

    void Awake() { instance = this; }
    public void RemoveEye(GooglyEye eye) { eyes.Remove(eye); }
}

public class EyeSpawner : MonoBehaviour
{
    public GameObject eyeObject;
    public List<GooglyEye> spawnedEyes = new List<GooglyEye>();

    void Start()
    {
        foreach (float side in new[] { -1f, 1f })
        {
            GameObject eye = Instantiate(eyeObject, transform);
            eye.transform.localPosition = new Vector3(0.05f * side, 0.03f, 0.12f);
            eye.transform.localRotation = Quaternion.identity;
            eye.SetActive(true);
            var e = eye.GetComponent<GooglyEye>();
            spawnedEyes.Add(e);
            if (GooglyEyes.instance) GooglyEyes.instance.eyes.Add(e);
        }
    }
}
