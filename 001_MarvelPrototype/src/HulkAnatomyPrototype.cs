/*
 * Declares the strand and tissue state enums; TissueState is stored in one byte.
 */
using UnityEngine;

namespace MarvelPrototype
{
    internal enum StrandState
    {
        Slack,
        Taut,
        Broken,
    }

    internal enum TissueState : byte
    {
        Suit,
        Torn,
        Exposed,
        Regrowing,
        Healed,
    }
}
