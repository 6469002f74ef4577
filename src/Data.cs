using System;
using System.Collections;
using System.Collections.Generic;
using AlveNix.Cag.Common.NetworkMonitoring;
using Microsoft.FSharp.Collections;
using Newtonsoft.Json;

namespace Snmp
{
  /// <summary>
  /// A monitor's rule: ec is the AlertIf text and ed the Description.
  /// </summary>
  public sealed class Rule : IStructuralEquatable
  {
    public readonly string ec;
    public readonly string ed;

    public Rule(string ec, string ed)
    {
      this.ec = ec;
      this.ed = ed;
    }

    public bool Equals(object obj, IEqualityComparer comp)
    {
      Rule other = obj as Rule;
      return (object)other != null && string.Equals(this.ec, other.ec) && string.Equals(this.ed, other.ed);
    }

    public int GetHashCode(IEqualityComparer comp)
    {
      return HashCode.Combine(this.ec, this.ed);
    }
  }

  public static class Data
  {
    /// <summary>
    /// One monitor of one device: fd IsEnabled, fe device Name, ff IPAddress, fg OID, fh Community,
    /// fi monitor Name and fj its Rule. Two items are equal when all their fields are.
    /// </summary>
    public sealed class t : IStructuralEquatable
    {
      public readonly bool fd;
      public readonly string fe;
      public readonly string ff;
      public readonly string fg;
      public readonly string fh;
      public readonly string fi;
      public readonly Rule fj;

      public t(bool fd, string fe, string ff, string fg, string fh, string fi, Rule fj)
      {
        this.fd = fd;
        this.fe = fe;
        this.ff = ff;
        this.fg = fg;
        this.fh = fh;
        this.fi = fi;
        this.fj = fj;
      }

      public bool Equals(object obj, IEqualityComparer comp)
      {
        t other = obj as t;
        return (object)other != null && this.fd == other.fd && string.Equals(this.fe, other.fe) && string.Equals(this.ff, other.ff) && string.Equals(this.fg, other.fg) && string.Equals(this.fh, other.fh) && string.Equals(this.fi, other.fi) && this.fj.Equals(other.fj, comp);
      }

      public int GetHashCode(IEqualityComparer comp)
      {
        return HashCode.Combine(this.fd, this.fe, this.ff, this.fg, this.fh, this.fi, this.fj.GetHashCode(comp));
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
