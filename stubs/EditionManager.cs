// Stand-in for the product's licence (edition) manager, which cannot be had here. No licence can
// be had, so it grants no capability, ever: no key, setting, date or flag changes that.

namespace Codice.CM.Common
{
  public enum EnumEditionCapabilities
  {
    PlasticForWindows,
    PlasticForNonWindows
  }

  public class EditionManager
  {
    public static EditionManager Get()
    {
      return mInstance;
    }

    public bool CheckCapability(EnumEditionCapabilities capability)
    {
      return false;
    }

    static readonly EditionManager mInstance = new EditionManager();
  }
}
