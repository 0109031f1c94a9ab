/*
 * Drives RunnerService's protected OnStart and OnStop through reflection, and expects a client to
 * be served between them. A configuration with Users but no Language is expected to print only the
 * localized "not configured" message and launch nothing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.CM.Daemon;
using Codice.CM.Server;
using Xunit;

namespace Codice.Frontend.Tests
{
  public class ServiceTests
  {
    [Fact]
    public void ServiceServesFromStartToStop()
    {
      TestFrontend frontend = new TestFrontend();
      RunnerService service = new RunnerService(frontend.Runner, PlasticFrontend.SERVICE_NAME);

      // OnStart calls Init(true), so startup runs on a separate thread. Ask then waits for an
      // answer.
      TestFrontend.Call(service, "OnStart", new object[] { new string[0] });
      int pid = int.Parse(
        Regex.Match(frontend.Ask("service"), "^plasticd (\\d+): service$").Groups[1].Value);

      TestFrontend.Call(service, "OnStop");
      TestFrontend.WaitFor(() => !TestFrontend.IsPlasticd(pid));
    }

    [Fact]
    public void UnconfiguredServiceIsNotLaunched()
    {
      TestFrontend.UseServerConf("<ServerConfig><Users>name</Users></ServerConfig>");
      StringWriter output = new StringWriter();
      Console.SetOut(output);

      TestFrontend.Call(new PlasticFrontend(), "LaunchService", new FrontendRunner(null, null));

      Assert.Equal(Localization.GetString("SERVER_NOT_CONFIGURED_SERVICE") + Environment.NewLine,
        output.ToString());
      // Puts the default files back, because ServerConf is shared by every test.
      ServerConf.SetConfigFiles(new ConfigFiles());
    }
  }
}
