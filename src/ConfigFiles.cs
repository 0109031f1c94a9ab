using System.IO;

namespace Codice.CM.ConfigureHelper
{
  /// <summary>
  /// The settings files that ServerConf reads; by default remoting.conf and server.conf beside
  /// the executable.
  /// </summary>
  public class ConfigFiles
  {
    public string RemotingConfigFile { get; set; } = BesideExecutable("remoting.conf");

    public string ServerConfigFile { get; set; } = BesideExecutable("server.conf");

    internal static string BesideExecutable(string name)
    {
      return Path.Combine(
        Path.GetDirectoryName(typeof(ConfigFiles).Assembly.Location), name);
    }
  }
}
