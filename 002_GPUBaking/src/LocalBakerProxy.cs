/*
 * Lets another object react when this GameObject is destroyed: OnDestroy passes this proxy to
 * OnDestroyDelegate, or logs a warning when none is set.
 */
using UnityEngine;
[ExecuteInEditMode]
public class LocalBakerProxy : MonoBehaviour
{
    public delegate void ON_DESTROY(LocalBakerProxy proxy);
    public ON_DESTROY OnDestroyDelegate;

    public void OnDestroy()
    {
        if (OnDestroyDelegate == null)
        {
            Debug.LogWarning("委托不存在");
            return;
        }

        OnDestroyDelegate(this);
    }
}
