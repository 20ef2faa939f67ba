using UnityEngine.UI;
using Assets.Script.UIComponent.ext;

namespace daldarel.ui
{
  /// <summary>
  /// Loads as ImageLoader does, with each category's files cached in a folder of its own.
  /// </summary>
  public class ImageLoader2
  {
    public static void SetAsyncImage(Image img, string imgUrl, string category)
    {
      ImageLoader.SetAsyncImage(img, imgUrl, category);
    }
  }
}
