/*
 * Covers the frontend's entry points and settings. It runs the built executable and expects the
 * edition check to refuse it. It installs and uninstalls the service with an sc found on a
 * prefixed PATH. It loads settings files and switches language, and checks the defaults used when
 * files are missing. It also checks that the help text lists every option and how a flag with no
 * value reads. Each test that changes ServerConf, Localization or environment variables leaves
 * that change for the rest of the process, unless it resets it itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.CM.Daemon;
using Codice.CM.Server;
using Xunit;

namespace Codice.Frontend.Tests
{
  public class StartTests
  {
    [Fact]
    public void StartIsRefusedByTheEditionCheck()
    {
      // EditionManager.CheckCapability returns false for every capability, so the executable is
      // expected to exit with 1 and print a FATAL line holding the localized INVALID_OS text.
      ProcessStartInfo startInfo = new ProcessStartInfo(
        "mono", Path.Combine(TestFrontend.BinDir, "plasticfrontend.exe"));
      startInfo.UseShellExecute = false;
      startInfo.RedirectStandardOutput = true;
      startInfo.WorkingDirectory = NewFolder();

      using (Process frontend = Process.Start(startInfo))
      {
        // Reading output to the end before WaitForExit stops the child from blocking on a full
        // pipe.
        string output = frontend.StandardOutput.ReadToEnd();
        frontend.WaitForExit();

        Assert.Equal(1, frontend.ExitCode);
        Assert.Contains("FATAL " + Localization.GetString("INVALID_OS"), output);
      }
    }

    [Fact]
    public void ServiceIsInstalledAndUninstalledWithSc()
    {
      string table = Path.Combine(NewFolder(), "services");
      // With the stubs folder first on PATH, the sc that ServiceHandler starts is looked up there
      // first. The file named by SC_SERVICES is expected to hold one line per installed service.
      Environment.SetEnvironmentVariable("SC_SERVICES", table);
      Environment.SetEnvironmentVariable("PATH",
        StubsDir() + ":" + Environment.GetEnvironmentVariable("PATH"));

      Assert.Equal(0, PlasticFrontend.Main(new string[] { "--installservice" }));
      Assert.StartsWith(PlasticFrontend.SERVICE_NAME + "\t", File.ReadAllText(table));
      // The binPath that ManageService builds is the assembly location followed by " --service".
      Assert.EndsWith("plasticfrontend.exe --service\n", File.ReadAllText(table));

      Assert.Equal(0, PlasticFrontend.Main(new string[] { "--uninstallservice" }));
      Assert.Equal(string.Empty, File.ReadAllText(table));
      // The service is already gone, so sc is expected to fail and Main to return its nonzero exit
      // code.
      Assert.NotEqual(0, PlasticFrontend.Main(new string[] { "--uninstallservice" }));
    }

    [Fact]
    public void SettingsFilesGiveTheirValuesAndLanguage()
    {
      ConfigFiles configFiles = new ConfigFiles();
      configFiles.ServerConfigFile = Write("server.conf",
        "<ServerConfig><Language>es</Language><FrontendMaxBackends>2</FrontendMaxBackends>" +
        "<BackendMaxMemory>5000000000</BackendMaxMemory></ServerConfig>");
      configFiles.RemotingConfigFile = Write("remoting.conf",
        "<RemotingConfig><port>9001</port><frontendSocketPort>9002</frontendSocketPort></RemotingConfig>");

      // Before the swap, the files beside the executable are expected to set both Language and
      // Users.
      Assert.True(ServerConf.Get().AreLanguageAndUsersConfigured);
      // Drops the cached instance, so the next Get reads the two files just written.
      ServerConf.SetConfigFiles(configFiles);
      ServerConf conf = ServerConf.Get();

      Assert.Equal(9001, conf.Port);
      Assert.Equal(9002, conf.FrontendPort);
      Assert.Equal(2, conf.GetFrontendMaxBackends());
      // 5000000000 is beyond int range, so this shows the value is kept as a long.
      Assert.Equal(5000000000, conf.GetBackendMaxMemory());
      Assert.Equal(0, conf.GetFrontendCheckInterval());
      // The written server.conf has Language but no Users.
      Assert.False(conf.AreLanguageAndUsersConfigured);

      // Read while the culture is still the invariant one, to compare against the Spanish text
      // later.
      string english = Localization.GetString("INVALID_PORT_FORMAT");
      Localization.Init(conf.GetLanguage());

      // The method is private and called by reflection, so its CmException comes wrapped in a
      // TargetInvocationException. "80a" fails to parse as a port.
      Exception error = Assert.Throws<TargetInvocationException>(() => TestFrontend.Call(
        new PlasticFrontend(), "GetPortFromArgument", "80a")).InnerException;
      Assert.IsType<CmException>(error);
      Assert.Contains("puerto", error.Message);
      Assert.DoesNotContain(english, error.Message);

      // An empty name gives the invariant culture again. Both static settings are restored for
      // later tests.
      Localization.Init(string.Empty);
      ServerConf.SetConfigFiles(new ConfigFiles());
    }

    [Fact]
    public void MissingSettingsFilesMeanDefaults()
    {
      ConfigFiles configFiles = new ConfigFiles();
      // Two fresh folders, so neither file exists and Load returns empty maps.
      configFiles.ServerConfigFile = Path.Combine(NewFolder(), "server.conf");
      configFiles.RemotingConfigFile = Path.Combine(NewFolder(), "remoting.conf");
      ServerConf.SetConfigFiles(configFiles);

      Assert.Null(ServerConf.Get().GetLanguage());
      Assert.Equal(0, ServerConf.Get().Port);
      Assert.Equal(0, ServerConf.Get().GetFrontendSpawnTimeout());

      ServerConf.SetConfigFiles(new ConfigFiles());
    }

    [Fact]
    public void HelpListsEveryOption()
    {
      StringWriter output = new StringWriter();
      Console.SetOut(output);
      PlasticFrontend.PrintUsage();

      // Each option must start a line after two spaces and be followed by a space, so a longer
      // option doesn't match a shorter one's prefix.
      foreach (string option in new string[] { "--help", "--installservice",
        "--uninstallservice", "--service", "--daemon", "--configfile", "--remotingfile",
        "--port", "--frontendport", "--frontend-logconf", "--frontend-exec-dir",
        "--frontend-exec-filename", "--frontend-exec-runtime", "--frontend-dontspawn" })
        Assert.Contains("\n  " + option + " ", output.ToString());
    }

    [Fact]
    public void FlagWithoutValueHasNone()
    {
      ServerArguments args = new ServerArguments(new string[] { "--daemon", "--port" });

      Assert.True(args.RunAsDaemon);
      // --port is the last argument, so the value's index equals the array length and null comes
      // back. --configfile is absent altogether.
      Assert.Null(args.GetArgumentValue("--port"));
      Assert.Null(args.GetArgumentValue("--configfile"));
    }

    static string Write(string name, string content)
    {
      string path = Path.Combine(NewFolder(), name);
      File.WriteAllText(path, content);
      return path;
    }

    static string NewFolder()
    {
      // A random name under the temp folder keeps tests from sharing files.
      return Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so the stubs folder is
    /// found next to the tests folder in the source tree.
    /// </summary>
    static string StubsDir([CallerFilePath] string source = null)
    {
      return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "../stubs"));
    }
  }
}
