/*
 * Tracks per-unit retreat timing. Retreated opens a 0.65-second retreat window, blocks another for
 * six seconds and forces an attack. Attacked clears the forced attack and keeps the unit engaged
 * for three more seconds.
 */
namespace MarvelPrototype
{
    internal sealed class SpiderTacticsClock
    {
        internal const float MinimumAggression = .75f;
        internal const float RetreatSeconds = .65f;
        internal float RetreatUntil;
        internal float NextRetreat;
        internal float EngageUntil;
        internal bool MustAttack;
        internal bool Retreating(float now) { return now < RetreatUntil; }
        internal bool Engage(float now) { return MustAttack || now < EngageUntil; }
        internal bool CanRetreat(float now, float distance, float scale)
        {
            // Retreat needs the target within five times scale, so at scale 2 under 10 units.
            return !MustAttack && now >= NextRetreat && now >= EngageUntil && distance < 5f * scale;
        }
        internal void Retreated(float now)
        {
            RetreatUntil=now+RetreatSeconds; NextRetreat=now+6f; MustAttack=true;
        }
        internal void Attacked(float now)
        {
            MustAttack=false; EngageUntil=now+3f;
        }
    }
}
