using System;
using System.Diagnostics;
using Xunit;

namespace Snmp.Tests
{
  /// <summary>
  /// The SNMP agent that the scan tests ask: Debian's snmpd with the project's snmpd.conf on
  /// 127.0.0.1:161, started once for all of them and stopped at the end.
  /// </summary>
  public sealed class Agent : IDisposable
  {
    private readonly Process process;

    public Agent()
    {
      ProcessStartInfo start = new ProcessStartInfo("snmpd", "-f -C -c snmpd.conf udp:127.0.0.1:161");
      start.WorkingDirectory = AppContext.BaseDirectory;
      start.RedirectStandardError = true;
      this.process = Process.Start(start);
      // The agent writes its version line once it listens.
      this.process.StandardError.ReadLine();
    }

    public void Dispose()
    {
      this.process.Kill();
      this.process.WaitForExit();
    }
  }

  [CollectionDefinition("agent")]
  public class AgentCollection : ICollectionFixture<Agent>
  {
  }
}
