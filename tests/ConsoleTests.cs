/*
 * Runs the frontend's console loop on its own thread. Console input is replaced by a queue that
 * blocks until the test adds a line, and output goes to a string. Type adds a command and waits
 * for one more dump separator in the output, then returns the text from the last "Backend dump:".
 * The first test expects "backends" to list every backend it knows of and "check" to drop the dead
 * ones. It expects the loop to end on an empty line or at the end of input.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.CM.Server;
using Xunit;

namespace Codice.Frontend.Tests
{
  public class ConsoleTests
  {
    [Fact]
    public void ConsoleListsAndChecksBackendsUntilAnEmptyLineOrTheEndOfInput()
    {
      TestFrontend frontend = new TestFrontend();
      Console.SetIn(mTyped);
      // Synchronized, so the console thread's writes are serialized.
      Console.SetOut(TextWriter.Synchronized(mOutput));

      Thread console = new Thread(() => TestFrontend.Call(
        frontend.Frontend, "LaunchConsole", frontend.Runner));
      console.Start();

      Process kept = frontend.StartBackend();
      Process killed = frontend.StartBackend();
      // Waits until both spawned backends have registered and both appear in one dump.
      TestFrontend.WaitFor(() => Type("backends").Contains("Backend pid: " + killed.Id + ", port: ")
        && LastDump().Contains("Backend pid: " + kept.Id + ", port: "));

      killed.Kill();
      killed.WaitForExit();
      Assert.Contains("Backend pid: " + killed.Id, Type("backends"));
      // After the kill, "backends" still lists the dead backend, and only "check" removes it.
      Assert.DoesNotContain("Backend pid: " + killed.Id, Type("check"));
      Assert.Contains("Backend pid: " + kept.Id, LastDump());

      mTyped.Lines.Add(string.Empty);
      Assert.True(console.Join(30000));
      // Ending the console is expected to stop the backend that was kept too.
      Assert.True(kept.WaitForExit(30000));

      // This input ends after one command, so the loop must also stop at the end of input. The
      // thread is a background thread, so a hang would not keep the test process alive.
      Console.SetIn(new StringReader("backends\n"));
      console = new Thread(() => TestFrontend.Call(
        frontend.Frontend, "LaunchConsole", new FrontendRunner(null, server => { })));
      console.IsBackground = true;
      console.Start();
      Assert.True(console.Join(30000));
    }

    [Fact]
    public void UnconfiguredServerOnlySaysSo()
    {
      // Language with no Users counts as unconfigured.
      TestFrontend.UseServerConf("<ServerConfig><Language>en</Language></ServerConfig>");
      Console.SetOut(mOutput);

      TestFrontend.Call(new PlasticFrontend(), "LaunchConsole", new FrontendRunner(null, null));

      Assert.Equal(Localization.GetString("SERVER_NOT_CONFIGURED_CONSOLE") + Environment.NewLine,
        mOutput.ToString());
      // ServerConf is static, so the default files are put back for the other tests.
      ServerConf.SetConfigFiles(new ConfigFiles());
    }

    string Type(string line)
    {
      int dumps = Dumps();
      mTyped.Lines.Add(line);
      TestFrontend.WaitFor(() => Dumps() > dumps);
      return LastDump();
    }

    int Dumps()
    {
      // Split gives one more piece than there are separators, so any growth means a new dump was
      // printed.
      return mOutput.ToString().Split(
        new string[] { "------------------" }, StringSplitOptions.None).Length;
    }

    string LastDump()
    {
      string output = mOutput.ToString();
      return output.Substring(output.LastIndexOf("Backend dump:"));
    }

    class TypedLines : TextReader
    {
      internal BlockingCollection<string> Lines = new BlockingCollection<string>();

      /// <summary>
      /// Take blocks until the test adds a line, so the console waits instead of seeing the end of
      /// input.
      /// </summary>
      public override string ReadLine()
      {
        return Lines.Take();
      }
    }

    TypedLines mTyped = new TypedLines();
    StringWriter mOutput = new StringWriter();
  }
}
