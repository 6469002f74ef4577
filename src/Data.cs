using System;
using System.Collections;
using System.Collections.Generic;
using AlveNix.Cag.Common.NetworkMonitoring;
using Microsoft.FSharp.Collections;
using Newtonsoft.Json;

namespace Snmp
{
  /// <summary>
  /// A monitor's rule: its AlertIf text and its Description.
  /// </summary>
  public sealed class Rule : IStructuralEquatable
  {
    public readonly string alertIf;
    public readonly string description;

    public Rule(string alertIf, string description)
    {
      this.alertIf = alertIf;
      this.description = description;
    }

    public bool Equals(object obj, IEqualityComparer comp)
    {
      Rule other = obj as Rule;
      return (object)other != null && string.Equals(this.alertIf, other.alertIf) && string.Equals(this.description, other.description);
    }

    public int GetHashCode(IEqualityComparer comp)
    {
      return HashCode.Combine(this.alertIf, this.description);
    }
  }

  public static class Data
  {
    /// <summary>
    /// One monitor of one device, with the device's fields that a request needs. Two items are equal
    /// when all their fields are.
    /// </summary>
    public sealed class t : IStructuralEquatable
    {
      public readonly bool isEnabled;
      public readonly string deviceName;
      public readonly string ipAddress;
      public readonly string oid;
      public readonly string community;
      public readonly string monitorName;
      public readonly Rule rule;

      public t(bool isEnabled, string deviceName, string ipAddress, string oid, string community, string monitorName, Rule rule)
      {
        this.isEnabled = isEnabled;
        this.deviceName = deviceName;
        this.ipAddress = ipAddress;
        this.oid = oid;
        this.community = community;
        this.monitorName = monitorName;
        this.rule = rule;
      }

      public bool Equals(object obj, IEqualityComparer comp)
      {
        t other = obj as t;
        return (object)other != null && this.isEnabled == other.isEnabled && string.Equals(this.deviceName, other.deviceName) && string.Equals(this.ipAddress, other.ipAddress) && string.Equals(this.oid, other.oid) && string.Equals(this.community, other.community) && string.Equals(this.monitorName, other.monitorName) && this.rule.Equals(other.rule, comp);
      }

      public int GetHashCode(IEqualityComparer comp)
      {
        return HashCode.Combine(this.isEnabled, this.deviceName, this.ipAddress, this.oid, this.community, this.monitorName, this.rule.GetHashCode(comp));
      }
    }

    /// <summary>
    /// The document's monitors as items, in document order, disabled devices' monitors included.
    /// Each item is built as MapMonitor builds its lookup value, so results match back to it.
    /// </summary>
    public static FSharpList<t> flat(string json)
    {
      SnmpDocumentStruct document = JsonConvert.DeserializeObject<SnmpDocumentStruct>(json);
      List<t> items = new List<t>();
      foreach (SnmpGroupStruct group in document.Groups)
      {
        foreach (SnmpDeviceStruct device in group.Devices)
        {
          foreach (SnmpMonitorStruct m in device.Monitors)
            items.Add(new t(device.IsEnabled, device.Name, device.IPAddress, m.OID, device.Community, m.Name, new Rule(m.Rule.AlertIf, m.Rule.Description)));
        }
      }
      return SeqModule.ToList<t>(items);
    }
  }
}
