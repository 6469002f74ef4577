using System;
using System.Collections;
using Microsoft.FSharp.Core;
using SnmpSharpNet;

namespace Snmp
{
  public static class Serializer
  {
    /// <summary>
    /// An SNMPv2c GetRequest: ex is the community, ey the request id and ez the OID.
    /// </summary>
    public sealed class request : IStructuralEquatable
    {
      public readonly string ex;
      public readonly int ey;
      public readonly string ez;

      public request(string ex, int ey, string ez)
      {
        this.ex = ex;
        this.ey = ey;
        this.ez = ez;
      }

      public bool Equals(object obj, IEqualityComparer comp)
      {
        request other = obj as request;
        return (object)other != null && string.Equals(this.ex, other.ex) && this.ey == other.ey && string.Equals(this.ez, other.ez);
      }

      public int GetHashCode(IEqualityComparer comp)
      {
        return HashCode.Combine(this.ex, this.ey, this.ez);
      }
    }

    public static byte[] getBytes(request r)
    {
      SnmpV2Packet packet = new SnmpV2Packet(r.ex);
      packet.Pdu.RequestId = r.ey;
      packet.Pdu.VbList.Add(new Vb(new Oid(r.ez), new Null()));
      return packet.encode();
    }

    /// <summary>
    /// Reads a response back into its request and the value of its first variable binding. Bytes
    /// that do not decode give None.
    /// </summary>
    public static FSharpOption<Tuple<request, AsnType>> getValue(byte[] bytes)
    {
      try
      {
        SnmpV2Packet packet = new SnmpV2Packet();
        packet.decode(bytes, bytes.Length);
        Vb vb = packet.Pdu.VbList[0];
        request r = new request(packet.Community.ToString(), packet.Pdu.RequestId, vb.Oid.ToString());
        return FSharpOption<Tuple<request, AsnType>>.Some(new Tuple<request, AsnType>(r, vb.Value));
      }
      catch (Exception)
      {
        return null;
      }
    }
  }
}
