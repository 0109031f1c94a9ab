/*
 * Builds a frontend whose runner is bound to its Startup method, gives it two free loopback ports
 * through ServerConf, and points backend launches at plasticd.exe under mono in the test binaries'
 * directory. Tests then start a backend with StartBackend, send a line to the client port with
 * Ask, and use the static helpers for reflection calls, temporary server config, process checks
 * and polling. The constructor writes the shared ServerConf.Get() instance and static
 * PlasticBackendServers settings, so a second instance overwrites the first one's ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using Codice.CM.ConfigureHelper;
using Codice.CM.Server;
using Xunit;

namespace Codice.Frontend.Tests
{
  /// <summary>
  /// The frontend as Run sets it up past the edition check: its own runner and Startup, on free
  /// loopback ports, with the plasticd stand-in beside the tests as its backend.
  /// </summary>
  class TestFrontend
  {
    internal TestFrontend()
    {
      Frontend = new PlasticFrontend();
      // Binding by name finds Startup at run time, so a missing or mismatched Startup throws here,
      // not at compile time.
      Runner = new FrontendRunner(Frontend, (FrontendRunnerHandler)Delegate.CreateDelegate(
        typeof(FrontendRunnerHandler), Frontend, "Startup"));

      // FreePort releases the port before returning, so another process could take it before the
      // frontend binds.
      Port = FreePort();
      FrontendPort = FreePort();
      ServerConf.Get().Port = Port;
      ServerConf.Get().FrontendPort = FrontendPort;

      PlasticBackendServers.BackendRuntime = "mono";
      PlasticBackendServers.BackendDir = BinDir;
      PlasticBackendServers.BackendExe = "plasticd.exe";
      // Uses the same frontend port as StartBackend's command line.
      PlasticBackendServers.BackendArguments = new string[] {
        "--frontendport", FrontendPort.ToString() };
    }

    internal PlasticFrontend Frontend { get; }
    internal FrontendRunner Runner { get; }
    internal int Port { get; }
    internal int FrontendPort { get; }

    internal static string BinDir
    {
      get { return Path.GetDirectoryName(typeof(TestFrontend).Assembly.Location); }
    }

    internal Process StartBackend()
    {
      return Process.Start("mono",
        Path.Combine(BinDir, "plasticd.exe") + " --frontendport " + FrontendPort);
    }

    /// <summary>
    /// Sends a line to the frontend's client port once it listens, half a second after it
    /// connects, and returns the answer.
    /// </summary>
    internal string Ask(string line)
    {
      TcpClient client = new TcpClient();
      client.ReceiveTimeout = 30000;
      // Connect is retried every 100 ms until it succeeds or WaitFor's 30-second assertion fails.
      WaitFor(() => Connects(client));

      using (client)
      using (StreamReader reader = new StreamReader(client.GetStream()))
      {
        StreamWriter writer = new StreamWriter(client.GetStream());
        Thread.Sleep(500);
        writer.WriteLine(line);
        writer.Flush();
        // Waits up to the 30-second ReceiveTimeout, and returns null if the frontend closes the
        // connection without answering.
        return reader.ReadLine();
      }
    }

    internal static object Call(object target, string method, params object[] args)
    {
      // An overloaded name throws AmbiguousMatchException, and an unknown name makes GetMethod
      // return null, which then throws NullReferenceException.
      return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static
        | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
    }

    internal static void UseServerConf(string content)
    {
      ConfigFiles configFiles = new ConfigFiles();
      configFiles.ServerConfigFile = Path.GetTempFileName();
      File.WriteAllText(configFiles.ServerConfigFile, content);
      ServerConf.SetConfigFiles(configFiles);
    }

    internal static bool IsPlasticd(int pid)
    {
      // Reads Linux procfs, so the result is false wherever that file is absent.
      string cmdline = "/proc/" + pid + "/cmdline";
      return File.Exists(cmdline) && File.ReadAllText(cmdline).Contains("plasticd.exe");
    }

    internal static void WaitFor(Func<bool> condition)
    {
      DateTime deadline = DateTime.Now.AddSeconds(30);
      while (!condition())
      {
        // Fails the test with "timed out" once 30 seconds have passed.
        Assert.True(DateTime.Now < deadline, "timed out");
        Thread.Sleep(100);
      }
    }

    bool Connects(TcpClient client)
    {
      try
      {
        client.Connect(IPAddress.Loopback, Port);
        return true;
      }
      catch (SocketException)
      {
        return false;
      }
    }

    static int FreePort()
    {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }
  }
}
