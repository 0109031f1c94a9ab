/*
 * Parses the frontend's command line with the inherited server argument parser, adding nothing.
 */
using Codice.CM.Daemon;

namespace Codice.Frontend
{
  internal class FrontendArguments : ServerArguments
  {
    internal FrontendArguments(string[] cmdArgs) : base(cmdArgs)
    {
    }
  }
}
