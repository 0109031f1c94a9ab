using System.Globalization;
using System.Resources;

namespace Codice.CM.Common
{
  /// <summary>
  /// The messages of the exe's Strings resources, in the language set by Init; English when the
  /// language is empty or unknown.
  /// </summary>
  public static class Localization
  {
    public static void Init(string language)
    {
      try
      {
        mCulture = new CultureInfo(language ?? string.Empty);
      }
      catch (CultureNotFoundException)
      {
        mCulture = CultureInfo.InvariantCulture;
      }
    }

    public static string GetString(string key)
    {
      return mResources.GetString(key, mCulture);
    }

    static CultureInfo mCulture = CultureInfo.InvariantCulture;

    static ResourceManager mResources = new ResourceManager(
      "Codice.Frontend.Strings", typeof(Localization).Assembly);
  }
}
