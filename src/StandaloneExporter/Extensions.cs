using UnityEngine;

namespace BeybladeRevamped
{
    public static class Extensions
    {
        public static float SqrDistance(Vector3 a, Vector3 b)
        {
            return (a - b).sqrMagnitude;
        }

        /// <summary>
        /// Hide any components in this GameObject's hierarchy from the save file
        /// </summary>
        public static void SetHideFlagsChildren(this GameObject go, HideFlags hideFlags = HideFlags.HideAndDontSave)
        {
            // GetComponentsInChildren includes the object itself, so the root gets the flags too.
            foreach (Transform t in go.GetComponentsInChildren<Transform>())
            {
                t.gameObject.hideFlags = hideFlags;
            }
        }
    }
}
