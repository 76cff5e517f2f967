using UnityEngine;
namespace MarvelPrototype {public sealed class IronClawContact:MonoBehaviour {internal IronWaldoArm Arm;void OnCollisionEnter(Collision c){if(Arm!=null)Arm.Contact(c.collider,c.relativeVelocity);}void OnCollisionStay(Collision c){if(Arm!=null)Arm.Contact(c.collider,c.relativeVelocity);}}}
