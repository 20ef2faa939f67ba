/*
 * Returns a GameObject's existing component of type T, adding one only if none exists.
 */
using UnityEngine;

namespace daldarel.res
{
	public static class ResUtils
	{
		public static T GetOrAddComponent<T>(GameObject go) where T : Component
		{
			T c = go.GetComponent<T> ();
			if (c == null) {
				c = go.AddComponent<T> ();
			}
			return c;
		}
	}
}
