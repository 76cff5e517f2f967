// Stand-in for the game's ice arrow: Effect_IceArrow on a unit struck by an ice projectile (the "Ice Archer"
// template's bow). Each hit adds to the effect's amount, raises the unit's drags and tints it; a full amount ends in
// StandardDeath, the frozen death. RigidbodyHolder, DragHandler and UnitColorHandler are the unit parts it works through.
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

public class RigidbodyHolder : MonoBehaviour
{
    public Rigidbody[] AllRigs;
    public Vector2[] defaultDrags, AllDrags;

    void Awake()
    {
        AllRigs = GetComponentsInChildren<Rigidbody>();
        defaultDrags = AllRigs.Select(r => new Vector2(r.drag, r.angularDrag)).ToArray();
        AllDrags = (Vector2[])defaultDrags.Clone();
    }
}

public class DragHandler : MonoBehaviour
{
    public void UpdateDrag()
    {
        RigidbodyHolder holder = GetComponent<RigidbodyHolder>();
        for (int i = 0; i < holder.AllRigs.Length; i++)
            if (holder.AllRigs[i]) { holder.AllRigs[i].drag = holder.AllDrags[i].x; holder.AllRigs[i].angularDrag = holder.AllDrags[i].y; }
    }
}

public class UnitColorHandler : MonoBehaviour
{
    public Color color;
    public float amount;
    public void SetColor(Color color, float amount) { this.color = color; this.amount = amount; }
}

public class Effect_IceArrow : MonoBehaviour
{
    public DataHandler data;
    public float amount;
    public bool done;
    public RigidbodyHolder rigHolder;
    public DragHandler dragHandler;
    public UnitColorHandler colorHandler;
    public Color color = new Color(0.55f, 0.8f, 1f);

    // An ice projectile's hit: the effect is added to the unit once, then each hit adds to it.
    internal static void Apply(Unit target, float add)
    {
        Effect_IceArrow ice = target.GetComponent<Effect_IceArrow>();
        if (ice == null)
        {
            ice = target.gameObject.AddComponent<Effect_IceArrow>();
            ice.data = target.data;
            ice.rigHolder = target.GetComponent<RigidbodyHolder>() ?? target.gameObject.AddComponent<RigidbodyHolder>();
            ice.dragHandler = target.GetComponent<DragHandler>() ?? target.gameObject.AddComponent<DragHandler>();
            ice.colorHandler = target.GetComponent<UnitColorHandler>() ?? target.gameObject.AddComponent<UnitColorHandler>();
        }
        ice.Ping(add);
    }

    public void Ping(float add)
    {
        if (done || data.Dead) return;
        amount += add;
        for (int i = 0; i < rigHolder.AllDrags.Length; i++) rigHolder.AllDrags[i] = rigHolder.defaultDrags[i] * (1f + 4f * amount);
        dragHandler.UpdateDrag();
        colorHandler.SetColor(color, Mathf.Clamp01(amount));
        if (amount >= 1f) StandardDeath();
    }

    // Frozen solid: the unit stops where it stands and dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StandardDeath()
    {
        done = true;
        foreach (Rigidbody r in rigHolder.AllRigs) if (r) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
        data.healthHandler.Die(null);
    }
}
