/*
 * A component that only holds an AnimationCurve for the Inspector; its Start and Update do
 * nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UIEditor
{
    public class UIAnimationCurve : MonoBehaviour
    {
        public AnimationCurve curve;
        private void Start()
        {
        }

        private void Update()
        {

        }
    }
}
