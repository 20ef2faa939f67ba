/*
 * A component that keeps a serialized array of objects and returns, as a Sprite, the first one
 * whose name matches.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace Game.UI
{
    public class SpritesAgent : MonoBehaviour
    {
        [SerializeField]
        public UnityEngine.Object[] sprites;
        public Sprite GetSprite(string name)
        {
            if (sprites != null)
            {
                for (int i = 0; i < sprites.Length; i++)
                {
                    if (sprites[i].name == name)
                    {
                        return sprites[i] as Sprite;
                    }
                }
            }
            // Returns null when the array is null, when no name matches, or when the match is not
            // a Sprite.
            return null;
        }
    }
}
