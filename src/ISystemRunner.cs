/*
 * Init starts the server and CleanUp stops it; both the daemon and the service host drive it.
 */
namespace Codice.CM.Server
{
  public interface ISystemRunner
  {
    void Init(bool bInitInSeparateThread);

    void CleanUp();
  }
}
