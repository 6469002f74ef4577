// Stand-in for the SnmpSharpNet package, which no package registry here serves. It holds only the
// types and members that the Snmp library calls, written for this project: SNMPv2c messages in real
// BER through System.Formats.Asn1, and the value types that a response may carry.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Numerics;
using System.Text;

namespace SnmpSharpNet
{
  public abstract class AsnType
  {
  }

  public class Integer32 : AsnType
  {
    public Integer32(int value)
    {
      this.Value = value;
    }

    public int Value { get; }

    public override string ToString()
    {
      return this.Value.ToString();
    }
  }

  public class UInteger32 : AsnType
  {
    public UInteger32(uint value)
    {
      this.Value = value;
    }

    public uint Value { get; }

    public override string ToString()
    {
      return this.Value.ToString();
    }
  }

  public class Counter32 : UInteger32
  {
    public Counter32(uint value) : base(value)
    {
    }
  }

  public class Gauge32 : UInteger32
  {
    public Gauge32(uint value) : base(value)
    {
    }
  }

  public class TimeTicks : UInteger32
  {
    public TimeTicks(uint value) : base(value)
    {
    }
  }

  public class Counter64 : AsnType
  {
    public Counter64(ulong value)
    {
      this.Value = value;
    }

    public ulong Value { get; }

    public override string ToString()
    {
      return this.Value.ToString();
    }
  }

  public class OctetString : AsnType
  {
    internal readonly byte[] bytes;

    public OctetString(byte[] bytes)
    {
      this.bytes = bytes;
    }

    public OctetString(string text) : this(Encoding.UTF8.GetBytes(text))
    {
    }

    public override string ToString()
    {
      return Encoding.UTF8.GetString(this.bytes);
    }
  }

  public class Oid : AsnType
  {
    private readonly string dotted;

    public Oid(string dotted)
    {
      this.dotted = dotted;
    }

    public override string ToString()
    {
      return this.dotted;
    }
  }

  public class Null : AsnType
  {
  }

  /// <summary>
  /// The SNMPv2 exception values noSuchObject, noSuchInstance and endOfMibView, which an agent
  /// returns in place of a value.
  /// </summary>
  public class V2Error : AsnType
  {
    private static readonly string[] names = { "noSuchObject", "noSuchInstance", "endOfMibView" };
    private readonly string name;

    internal V2Error(int tag)
    {
      this.name = names[tag];
    }

    public override string ToString()
    {
      return this.name;
    }
  }

  public class Vb
  {
    public Vb(Oid oid, AsnType value)
    {
      this.Oid = oid;
      this.Value = value;
    }

    public Oid Oid { get; }

    public AsnType Value { get; }
  }

  public class Pdu
  {
    public int RequestId { get; set; }

    public List<Vb> VbList { get; } = new List<Vb>();
  }

  public class SnmpV2Packet
  {
    private static readonly Asn1Tag getRequest = new Asn1Tag(TagClass.ContextSpecific, 0, true);

    public SnmpV2Packet()
    {
    }

    public SnmpV2Packet(string community)
    {
      this.Community = new OctetString(community);
    }

    public OctetString Community { get; private set; }

    public Pdu Pdu { get; } = new Pdu();

    /// <summary>
    /// Writes a GetRequest. A request asks for values, so each binding carries NULL.
    /// </summary>
    public byte[] encode()
    {
      AsnWriter writer = new AsnWriter(AsnEncodingRules.BER);
      using (writer.PushSequence())
      {
        writer.WriteInteger(1);
        writer.WriteOctetString(this.Community.bytes);
        using (writer.PushSequence(getRequest))
        {
          writer.WriteInteger(this.Pdu.RequestId);
          writer.WriteInteger(0);
          writer.WriteInteger(0);
          using (writer.PushSequence())
          {
            foreach (Vb vb in this.Pdu.VbList)
            {
              using (writer.PushSequence())
              {
                writer.WriteObjectIdentifier(vb.Oid.ToString());
                // Every binding is written with NULL whatever Value its Vb holds, while
                // SnmpSharpNet encodes each Vb's own value.
                writer.WriteNull();
              }
            }
          }
        }
      }
      return writer.Encode();
    }

    /// <summary>
    /// Reads a message into Community and Pdu; throws when the bytes are not an SNMP message.
    /// </summary>
    public void decode(byte[] buffer, int length)
    {
      AsnReader message = new AsnReader(new ReadOnlyMemory<byte>(buffer, 0, length), AsnEncodingRules.BER).ReadSequence();
      // The version is read and dropped, so a message of any version decodes here, while
      // SnmpSharpNet's SnmpV2Packet rejects one that is not v2c.
      message.ReadInteger();
      this.Community = new OctetString(message.ReadOctetString());
      AsnReader pdu = message.ReadSequence(message.PeekTag());
      this.Pdu.RequestId = (int)pdu.ReadInteger();
      pdu.ReadInteger();
      pdu.ReadInteger();
      AsnReader bindings = pdu.ReadSequence();
      while (bindings.HasData)
      {
        AsnReader binding = bindings.ReadSequence();
        Oid oid = new Oid(binding.ReadObjectIdentifier());
        this.Pdu.VbList.Add(new Vb(oid, readValue(binding)));
      }
    }

    private static AsnType readValue(AsnReader reader)
    {
      Asn1Tag tag = reader.PeekTag();
      if (tag.TagClass == TagClass.Universal)
      {
        switch ((UniversalTagNumber)tag.TagValue)
        {
          case UniversalTagNumber.Integer:
            return new Integer32((int)reader.ReadInteger());
          case UniversalTagNumber.OctetString:
            return new OctetString(reader.ReadOctetString());
          case UniversalTagNumber.ObjectIdentifier:
            return new Oid(reader.ReadObjectIdentifier());
          case UniversalTagNumber.Null:
            reader.ReadNull();
            return new Null();
        }
      }
      else if (tag.TagClass == TagClass.Application)
      {
        BigInteger number = reader.ReadInteger(tag);
        switch (tag.TagValue)
        {
          case 1:
            return new Counter32((uint)number);
          case 2:
            return new Gauge32((uint)number);
          case 3:
            return new TimeTicks((uint)number);
          case 6:
            return new Counter64((ulong)number);
        }
      }
      else if (tag.TagClass == TagClass.ContextSpecific)
      {
        reader.ReadNull(tag);
        return new V2Error(tag.TagValue);
      }
      // Application values other than these four, such as IpAddress and Opaque, throw here, while
      // SnmpSharpNet reads them into its own IpAddress and Opaque types.
      throw new AsnContentException("Unsupported value type " + tag);
    }
  }
}
