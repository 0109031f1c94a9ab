/*
 * Reads two XML settings files into maps from element name to trimmed text, and hands them out
 * through one process-wide instance. Get builds that instance under a lock from the current
 * ConfigFiles. SetConfigFiles swaps the files and drops the instance, so the next Get reloads
 * them. Only the server file's map is kept. The remoting file yields Port and FrontendPort once,
 * at construction. Numbers parse as long, and names that are absent read as 0 for numbers and null
 * for text.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Codice.CM.ConfigureHelper;

namespace Codice.CM.Server
{
  /// <summary>
  /// The values of server.conf and remoting.conf, loaded once; SetConfigFiles makes the next Get
  /// load them anew. A missing file or value leaves its default: null or 0.
  /// </summary>
  public class ServerConf
  {
    public static ServerConf Get()
    {
      lock (mLock)
      {
        // Built inside the lock, so threads that race on the first call all get the same instance.
        if (mInstance == null)
          mInstance = new ServerConf(mConfigFiles);

        return mInstance;
      }
    }

    public static void SetConfigFiles(ConfigFiles configFiles)
    {
      lock (mLock)
      {
        mConfigFiles = configFiles;
        // Building nothing here puts off reading the files, and any parse error, until the next
        // Get.
        mInstance = null;
      }
    }

    ServerConf(ConfigFiles configFiles)
    {
      mServer = Load(configFiles.ServerConfigFile);
      Dictionary<string, string> remoting = Load(configFiles.RemotingConfigFile);

      // The remoting map is dropped after this, so these two values are all that is read from it.
      Port = GetNumber(remoting, "port");
      FrontendPort = GetNumber(remoting, "frontendSocketPort");
    }

    public long Port { get; set; }

    public long FrontendPort { get; set; }

    public bool AreLanguageAndUsersConfigured
    {
      get
      {
        // Both values must be non-empty. A server.conf that holds only <Language>en</Language>
        // gives false.
        return !string.IsNullOrEmpty(GetLanguage()) && !string.IsNullOrEmpty(GetValue("Users"));
      }
    }

    public string GetLanguage()
    {
      return GetValue("Language");
    }

    public long GetBackendMaxMemory()
    {
      return GetNumber(mServer, "BackendMaxMemory");
    }

    public int GetFrontendMaxBackends()
    {
      // Narrows the parsed long to int. A missing element gives 0.
      return (int)GetNumber(mServer, "FrontendMaxBackends");
    }

    public int GetFrontendSpawnTimeout()
    {
      return (int)GetNumber(mServer, "FrontendSpawnTimeout");
    }

    public int GetFrontendSpawnAttempts()
    {
      return (int)GetNumber(mServer, "FrontendSpawnAttempts");
    }

    public int GetFrontendCheckInterval()
    {
      return (int)GetNumber(mServer, "FrontendCheckInterval");
    }

    string GetValue(string name)
    {
      string value;
      mServer.TryGetValue(name, out value);
      return value;
    }

    static long GetNumber(Dictionary<string, string> values, string name)
    {
      string value;
      // long.Parse throws on text such as "80a" or on a value beyond the long range. A name that
      // isn't there gives 0.
      return values.TryGetValue(name, out value) ? long.Parse(value) : 0;
    }

    static Dictionary<string, string> Load(string path)
    {
      Dictionary<string, string> values = new Dictionary<string, string>();
      // With no file, the map is empty and every getter returns its default.
      if (!File.Exists(path))
        return values;

      XmlDocument document = new XmlDocument();
      document.Load(path);

      // Only direct child elements of the root are read, and the text of any nested elements is
      // flattened into theirs. A repeated name keeps the last value.
      foreach (XmlNode node in document.DocumentElement.ChildNodes)
      {
        if (node is XmlElement)
          values[node.Name] = node.InnerText.Trim();
      }

      return values;
    }

    /// <summary>
    /// Keys use the default string comparer, so "language" would not match "Language".
    /// </summary>
    Dictionary<string, string> mServer;

    static ServerConf mInstance;
    /// <summary>
    /// Defaults to remoting.conf and server.conf beside the executable.
    /// </summary>
    static ConfigFiles mConfigFiles = new ConfigFiles();
    static readonly object mLock = new object();
  }
}
