/*
 * A component with no fields whose Start and Update do nothing.
 */
using UnityEngine;
namespace UIEditor
{
    public class UIMapBehaviour : MonoBehaviour
    {
        private void Start()
        {
        }

        private void Update()
        {
        }
    }
}
