/*
 * Scan tests against the shared local agent. Each test builds a one-group document and runs
 * Api.scan on it while capturing what it prints. It then checks the filled-in document, the
 * returned results, the console lines and the elapsed time. Together they cover value types, rule
 * and type errors, disabled devices, unanswered requests resent until the wait ends, a bad address
 * closing its socket, and an answered scan finishing early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlveNix.Cag.Common.NetworkMonitoring;
using Microsoft.FSharp.Collections;
using Newtonsoft.Json;
using SnmpSharpNet;
using Xunit;

namespace Snmp.Tests
{
  [Collection("agent")]
  public class ScanTests
  {
    private const string SysName = "1.3.6.1.2.1.1.5.0";
    private const string SysContact = "1.3.6.1.2.1.1.4.0";
    private const string SysServices = "1.3.6.1.2.1.1.7.0";
    private const string SysUpTime = "1.3.6.1.2.1.1.3.0";
    private const string SysObjectID = "1.3.6.1.2.1.1.2.0";
    private const string IfHCInOctetsOfLoopback = "1.3.6.1.2.1.31.1.1.1.6.1";

    private static SnmpMonitorStruct Monitor(string oid, string alertIf)
    {
      SnmpRuleStruct rule = new SnmpRuleStruct { Description = "rule on " + oid, AlertIf = alertIf };
      return new SnmpMonitorStruct { Name = "monitor " + oid, OID = oid, Rule = rule };
    }

    private static SnmpDeviceStruct Device(string name, bool enabled, string community, params SnmpMonitorStruct[] monitors)
    {
      return new SnmpDeviceStruct { Name = name, IsEnabled = enabled, Community = community, IPAddress = "127.0.0.1", Monitors = monitors.ToList() };
    }

    private sealed class Scanned
    {
      public FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> Results;
      public List<SnmpDeviceStruct> Devices;
      public string Console;
      public long Milliseconds;
    }

    /// <summary>
    /// Scans a document of one group holding the devices, as the example does, and reads back
    /// what Api.scan returned and printed.
    /// </summary>
    private static Scanned Scan(long waitfor, params SnmpDeviceStruct[] devices)
    {
      SnmpGroupStruct group = new SnmpGroupStruct { Name = "group", Devices = devices.ToList() };
      string json = JsonConvert.SerializeObject(new SnmpDocumentStruct { Groups = new List<SnmpGroupStruct> { group } });
      // Console.Out is swapped for a StringWriter so the scan's printed lines can be checked; the
      // finally block restores it even when the scan throws, as in the bad-address test.
      TextWriter console = Console.Out;
      StringWriter printed = new StringWriter();
      Console.SetOut(printed);
      try
      {
        // The timer covers the scan and the reading back of its output, which the wait tests
        // compare with waitfor.
        Stopwatch timer = Stopwatch.StartNew();
        Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string> scanned = Api.scan(json, waitfor);
        SnmpDocumentStruct output = JsonConvert.DeserializeObject<SnmpDocumentStruct>(scanned.Item2);
        return new Scanned { Results = scanned.Item1, Devices = output.Groups.Single().Devices, Console = printed.ToString(), Milliseconds = timer.ElapsedMilliseconds };
      }
      finally
      {
        Console.SetOut(console);
      }
    }

    [Fact]
    public void ScanFillsCurrentAndInAlertForEachValueType()
    {
      // Expected alerts: the name matches, 72 > 72 is false, uptime >= 0 always holds, and a
      // 64-bit counter is never below 0.
      Scanned scan = Scan(5000, Device("agent", true, "public", Monitor(SysName, "= snmp-example"), Monitor(SysServices, "> 72"), Monitor(SysUpTime, ">= 0"), Monitor(IfHCInOctetsOfLoopback, "< 0")));

      List<SnmpRuleStruct> rules = scan.Devices.Single().Monitors.Select(m => m.Rule).ToList();
      Assert.Equal(new[] { "snmp-example", "72" }, rules.Take(2).Select(r => r.Current));
      // Uptime and the 64-bit counter change between runs, so only their text form as an unsigned
      // number is checked.
      Assert.All(rules.Skip(2), r => Assert.True(ulong.TryParse(r.Current, out _), r.Current));
      Assert.Equal(new[] { true, false, true, false }, rules.Select(r => r.InAlert));
      Assert.All(rules, r => Assert.Null(r.Error));
      // Each result's request id must appear in a sending line together with its rule's
      // description.
      foreach (Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t> result in scan.Results)
        Assert.Contains($"Sending snmp packet with ID {result.Item1.Item1.id} and description \"rule on {result.Item2.oid}\"", scan.Console);
      Assert.DoesNotContain("Error receiving", scan.Console);
    }

    [Fact]
    public void UnparsableRuleAndValueOfAnotherTypeReportTheirErrors()
    {
      // "often" has no operator, yet the value is still fetched and shown; the object id answer is
      // neither a number nor text, so its rule cannot be tested.
      Scanned scan = Scan(5000, Device("agent", true, "public", Monitor(SysContact, "often"), Monitor(SysObjectID, "= 1")));

      SnmpRuleStruct unparsable = scan.Devices.Single().Monitors[0].Rule;
      SnmpRuleStruct oid = scan.Devices.Single().Monitors[1].Rule;
      Assert.Equal("Parse Error", unparsable.Error);
      Assert.Equal("admin@example.org", unparsable.Current);
      Assert.Equal("Unknown type - SnmpSharpNet.Oid", oid.Error);
      Assert.False(oid.InAlert);
    }

    [Fact]
    public void DisabledDeviceIsNotAskedAndKeepsOnlyNamesAndRuleText()
    {
      Scanned scan = Scan(5000, Device("on", true, "public", Monitor(SysName, "= x")), Device("off", false, "public", Monitor(SysName, "= y")));

      Assert.Equal("on", Assert.Single(scan.Results).Item2.deviceName);
      SnmpDeviceStruct off = scan.Devices[1];
      SnmpMonitorStruct monitor = off.Monitors.Single();
      Assert.Equal(new[] { "off", "monitor " + SysName, SysName, "rule on " + SysName, "= y" }, new[] { off.Name, monitor.Name, monitor.OID, monitor.Rule.Description, monitor.Rule.AlertIf });
      Assert.Null(monitor.Rule.Current);
      Assert.Null(monitor.Rule.Error);
      Assert.False(monitor.Rule.InAlert);
    }

    [Fact]
    public void UnansweredRequestIsResentUntilTheWaitAndReportedWithoutValue()
    {
      // The agent does not answer the wrong community, so the request is sent again until 1500 ms
      // pass; at least two sending lines show the resend.
      Scanned scan = Scan(1500, Device("wrong community", true, "not-public", Monitor(SysName, "= x")));

      Assert.Empty(scan.Results);
      Assert.True(scan.Milliseconds >= 1500, scan.Milliseconds.ToString());
      Assert.True(scan.Console.Split('\n').Count(line => line.StartsWith("Sending snmp packet")) >= 2, scan.Console);
      Assert.Null(scan.Devices.Single().Monitors.Single().Rule.Current);
    }

    private static int OpenSockets()
    {
      // Counts this process's open sockets through the Linux /proc file descriptor links, so this
      // test needs Linux.
      return Directory.GetFiles("/proc/self/fd").Count(fd => new FileInfo(fd).LinkTarget?.StartsWith("socket:") == true);
    }

    [Fact]
    public void MalformedAddressFailsTheScanAndClosesItsSocket()
    {
      SnmpDeviceStruct device = Device("no address", true, "public", Monitor(SysName, "= x"));
      device.IPAddress = "not-an-address";
      int before = OpenSockets();

      Assert.Throws<FormatException>(() => Scan(5000, device));

      // An equal count shows the scan's socket was closed even though the scan failed.
      Assert.Equal(before, OpenSockets());
    }

    [Fact]
    public void AnsweredScanReturnsWellBeforeTheWait()
    {
      // With both requests answered, the scan returns long before the 20000 ms wait; the 10000 ms
      // limit leaves room for a slow agent.
      Scanned scan = Scan(20000, Device("agent", true, "public", Monitor(SysName, "= x"), Monitor(SysServices, "= 72")));

      Assert.Equal(2, scan.Results.Length);
      Assert.True(scan.Milliseconds < 10000, scan.Milliseconds.ToString());
    }
  }
}
