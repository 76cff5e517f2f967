/*
 * Forwards every collision enter and stay callback to the Hit delegate, doing nothing while it is
 * unset.
 */
#nullable disable
namespace MarvelPrototype {
public sealed class SpiderCollisionRelay : UnityEngine.MonoBehaviour {
  internal System.Action<UnityEngine.Collision> Hit;
  private void OnCollisionEnter(UnityEngine.Collision collision) { if (Hit != null) Hit(collision); }
  private void OnCollisionStay(UnityEngine.Collision collision) { if (Hit != null) Hit(collision); }
}
}
