/*
 * A Text subclass that exposes its preferred width and height as methods and carries a static
 * int-to-string delegate and an int id that defaults to -1.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace Game.UI
{
  public class TextWrapper : Text
  {
    public static Func<int, string> GetLanguage;
    /// <summary>
    /// 获取当前渲染的文本的高度
    /// </summary>
    public float GetPreferredHeight()
    {
      return preferredHeight;
    }
    /// <summary>
    /// 获取当前渲染的文本的宽度
    /// </summary>
    public float GetPreferredWidth()
    {
      return preferredWidth;
    }
    public int langId = -1;
  }
}
