/*
 * A component holding one public float, lifetime, which nothing here reads.
 */
using UnityEngine;

namespace Game.UI
{
  public class ParticleWrapper : MonoBehaviour
  {
    public float lifetime;
  }
}
