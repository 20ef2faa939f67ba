/*
 * Declares an empty class with no members or behaviour.
 */
using UnityEngine;

namespace daldarel
{
	public class LoadLightMap
	{
	}
}
