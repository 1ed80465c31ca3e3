/*
 * A per-unit flag that blades raise while chasing that unit.
 */
using UnityEngine;

namespace BeybladeRevamped
{
    public sealed class BeybladeTargetData : MonoBehaviour
    {
        public bool isTargeted;
    }
}
