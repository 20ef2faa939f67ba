/*
 * Destroys its own GameObject once the attached ParticleSystem is no longer alive.
 */
using UnityEngine;

public class AutoDestructParticleSystem : MonoBehaviour
{
	void LateUpdate()
	{
		if (!GetComponent<ParticleSystem>().IsAlive())
		{
			Destroy(gameObject);
		}
	}
}
