using System;

namespace Codice.CM.Common
{
  /// <summary>
  /// An error whose message is the localized text of its key.
  /// </summary>
  public class CmException : Exception
  {
    public CmException(string key) : base(Localization.GetString(key))
    {
    }
  }
}
