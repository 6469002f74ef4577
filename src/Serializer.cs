using System;
using System.Collections;
using Microsoft.FSharp.Core;
using SnmpSharpNet;

namespace Snmp
{
  public static class Serializer
  {
    /// <summary>
    /// An SNMPv2c GetRequest: the community, the request id and the OID.
    /// </summary>
    public sealed class request : IStructuralEquatable
    {
      public readonly string community;
      public readonly int id;
      public readonly string oid;

      public request(string community, int id, string oid)
      {
        this.community = community;
        this.id = id;
        this.oid = oid;
      }

      public bool Equals(object obj, IEqualityComparer comp)
      {
        request other = obj as request;
        return (object)other != null && string.Equals(this.community, other.community) && this.id == other.id && string.Equals(this.oid, other.oid);
      }

      public int GetHashCode(IEqualityComparer comp)
      {
        return HashCode.Combine(this.community, this.id, this.oid);
      }
    }

    public static byte[] getBytes(request r)
    {
      SnmpV2Packet packet = new SnmpV2Packet(r.community);
      packet.Pdu.RequestId = r.id;
      packet.Pdu.VbList.Add(new Vb(new Oid(r.oid), new Null()));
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
