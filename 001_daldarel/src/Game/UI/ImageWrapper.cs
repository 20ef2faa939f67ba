/*
 * An Image subclass that adds an empty virtual Initialize hook, loading by URL through ImageLoader
 * or ImageLoader2, a Visible flag tied to the GameObject, and the size of the backing texture.
 */
using UnityEngine.UI;

namespace Game.UI
{
  public class ImageWrapper : Image
  {
    public virtual void Initialize()
    {
    }

    public void LoadImage(string imgUrl)
    {
      Assets.Script.UIComponent.ext.ImageLoader.SetAsyncImage(this, imgUrl);
    }

    public void LoadImage2(string imgUrl, string catetory)
    {
      daldarel.ui.ImageLoader2.SetAsyncImage(this, imgUrl, catetory);
    }

    public bool Visible
    {
      get
      {
        return this.gameObject.activeSelf;
      }
      set
      {
        this.gameObject.SetActive(value);
      }
    }

    /// <summary>
    /// This is the size of the whole texture behind the sprite, not of the sprite's rect, and a
    /// sprite must be set.
    /// </summary>
    public float TexWidth { get { return this.sprite.texture.width; } }
    public float TexHeight { get { return this.sprite.texture.height; } }
  }
}
