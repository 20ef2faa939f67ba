namespace Vendor {
  /// <summary>
  /// A vendor SDK bridge, as the start drives it.
  /// </summary>
  public interface IVendor {
    void init();
    void update();
    void exit();
  }
}
