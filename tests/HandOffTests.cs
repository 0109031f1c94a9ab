/*
 * Starts the runner directly and expects each client line to come back from a live plasticd
 * process as "plasticd PID: line". CleanUp should make that process exit.
 */
using System.Text.RegularExpressions;

using Xunit;

namespace Codice.Frontend.Tests
{
  public class HandOffTests
  {
    [Fact]
    public void ClientsAreAnsweredByASpawnedBackend()
    {
      TestFrontend frontend = new TestFrontend();
      PlasticBackendServers.MaxBackends = 2;
      frontend.Runner.Init(false);

      Match first = Regex.Match(frontend.Ask("one"), "^plasticd (\\d+): one$");
      Assert.True(first.Success);
      int pid = int.Parse(first.Groups[1].Value);
      Assert.True(TestFrontend.IsPlasticd(pid));

      Assert.Matches("^plasticd \\d+: two$", frontend.Ask("two"));

      frontend.Runner.CleanUp();
      TestFrontend.WaitFor(() => !TestFrontend.IsPlasticd(pid));
    }
  }
}
