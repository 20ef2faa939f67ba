/*
 * A component that only carries one public string field, param.
 */
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;

namespace Game.UI
{
    public class BuildHelper : MonoBehaviour
    {
        public string param;
    }
    
}
