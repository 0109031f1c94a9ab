/*
 * The remoting call by which a backend registers its pid and port with the frontend.
 */
namespace Codice.CM.SocketPass
{
  public interface IPlasticFrontendServer
  {
    void Register(PlasticSocketPassServerInfo data);
  }
}
