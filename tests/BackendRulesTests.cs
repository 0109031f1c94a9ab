/*
 * Checks the registry's rules for admitting, retiring and choosing backends, using in-memory
 * backends whose readiness, memory and failures each test sets. The constructor empties the shared
 * static registry and fixes spawning off, at most 2 backends and a memory limit of 1000. Every
 * test then starts from the same state.
 */
using System.Net.Sockets;
using System.Runtime.Remoting;

using Codice.CM.SocketPass;
using Xunit;

namespace Codice.Frontend.Tests
{
  public class BackendRulesTests
  {
    public BackendRulesTests()
    {
      PlasticBackendServers.KillAll();
      PlasticBackendServers.DontSpawn = true;
      PlasticBackendServers.MaxBackends = 2;
      PlasticBackendServers.MaxMemory = 1000;
    }

    [Fact]
    public void AddTurnsAwayASurplusBackendWithDie()
    {
      // With two backends registered, a third goes over MaxBackends 2. The newcomer is expected to
      // be told to Die, even though both older ones report not ready, and it is never offered by
      // FindReady.
      FakeBackend first = Add(1, 10);
      Add(2, 10).Ready = false;
      first.Ready = false;
      FakeBackend surplus = Add(3, 10);

      Assert.True(surplus.Died);
      Assert.False(first.Died);
      int pid;
      Assert.Null(PlasticBackendServers.FindReady(out pid));
    }

    [Fact]
    public void CheckRetiresABloatedBackendWhenTheNextOneRegisters()
    {
      // 2000 is over MaxMemory 1000. Check alone is expected to leave the backend alive, and it
      // only dies once another backend registers in its place.
      FakeBackend bloated = Add(1, 2000);
      Add(2, 10);

      PlasticBackendServers.Check();
      Assert.False(bloated.Died);

      FakeBackend replacement = Add(3, 10);
      Assert.True(bloated.Died);
      Assert.False(replacement.Died);
    }

    [Fact]
    public void FindReadyDropsAFailingBackendAndPrefersTheLeastLoaded()
    {
      FakeBackend heavy = Add(1, 500);
      FakeBackend light = Add(2, 100);
      // Check comes first so that FindReady can rank backends by memory: 100 beats 500.
      PlasticBackendServers.Check();

      int pid;
      Assert.Same(light, PlasticBackendServers.FindReady(out pid));
      Assert.Equal(2, pid);

      light.Fails = true;
      // When CheckReady throws, FindReady is expected to skip that backend and fall back to the
      // next one.
      Assert.Same(heavy, PlasticBackendServers.FindReady(out pid));

      heavy.Ready = false;
      Assert.Null(PlasticBackendServers.FindReady(out pid));

      heavy.Ready = true;
      light.Fails = false;
      // light no longer fails, yet heavy is still chosen, which shows that the failing backend was
      // removed and not just passed over.
      Assert.Same(heavy, PlasticBackendServers.FindReady(out pid));
    }

    static FakeBackend Add(int pid, long memory)
    {
      FakeBackend backend = new FakeBackend();
      backend.Memory = memory;
      // Port 0 and a null last argument: these backends are only reached through the interface.
      PlasticBackendServers.Add(pid, 0, backend, null);
      return backend;
    }

    class FakeBackend : IPlasticBackendServer
    {
      internal long Memory;
      internal bool Ready = true;
      internal bool Fails;
      internal bool Died;

      public void Die()
      {
        Died = true;
      }

      public bool CheckReady()
      {
        if (Fails)
          throw new RemotingException();
        return Ready;
      }

      public long GetTotalMemory()
      {
        return Memory;
      }

      public void PassSocket(SocketInformation socketInformation)
      {
      }

      public void PassFD()
      {
      }
    }
  }
}
