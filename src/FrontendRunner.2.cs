using System.Runtime.Remoting;
using Codice.CM.Server;

namespace Codice.Frontend
{
  delegate void FrontendRunnerHandler(PlasticFrontend frontend);
}
