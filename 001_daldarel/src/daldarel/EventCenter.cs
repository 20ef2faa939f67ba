using UnityEngine;
using System.Collections.Generic;

namespace daldarel
{
	public static class EventCenter
	{
		/// <summary>
		/// Objects whose effect has ended, each once, waiting for the scripting layer to take them.
		/// </summary>
		public static List<GameObject> particleEnds = new List<GameObject> ();

		public static void AddParticleEnd(GameObject go){
			if (!particleEnds.Contains (go)) {
				particleEnds.Add (go);
			}
		}

		public static void RemoveParticleEnd(GameObject go){
			particleEnds.Remove (go);
		}
	}
}
