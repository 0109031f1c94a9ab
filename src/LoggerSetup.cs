using System.IO;

using log4net.Config;

namespace Codice.CM.ConfigureHelper
{
  public static class LoggerSetup
  {
    public static void SetLogConfFile(string name)
    {
      mLogConfFile = ConfigFiles.BesideExecutable(name);
    }

    /// <summary>
    /// Configures log4net from the given file, or from the one named by SetLogConfFile when null.
    /// </summary>
    public static void ConfigureLogging(string path)
    {
      XmlConfigurator.Configure(new FileInfo(path ?? mLogConfFile));
    }

    static string mLogConfFile;
  }
}
