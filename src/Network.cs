using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Snmp
{
  public static class Network
  {
    /// <summary>
    /// Sends one datagram; the async gives the number of bytes sent.
    /// </summary>
    public static FSharpAsync<int> send(UdpClient udp, byte[] bytes, IPEndPoint endpoint)
    {
      return FSharpAsync.AwaitTask<int>(udp.SendAsync(bytes, bytes.Length, endpoint));
    }

    /// <summary>
    /// Receives one datagram and its sender. Cancelling the async ends it at once, so closing the
    /// socket afterwards raises nothing.
    /// </summary>
    public static FSharpAsync<Tuple<byte[], IPEndPoint>> receive(UdpClient udp, IPEndPoint endpoint)
    {
      return FSharpAsync.FromBeginEnd<Tuple<byte[], IPEndPoint>>(new BeginReceive(udp), new EndReceive(udp, endpoint), (FSharpOption<FSharpFunc<Unit, Unit>>)null);
    }

    internal class BeginReceive : FSharpFunc<Tuple<AsyncCallback, object>, IAsyncResult>
    {
      public readonly UdpClient udp;

      internal BeginReceive(UdpClient udp)
      {
        this.udp = udp;
      }

      public override IAsyncResult Invoke(Tuple<AsyncCallback, object> tupledArg)
      {
        return this.udp.BeginReceive(tupledArg.Item1, tupledArg.Item2);
      }
    }

    internal class EndReceive : FSharpFunc<IAsyncResult, Tuple<byte[], IPEndPoint>>
    {
      public readonly UdpClient udp;
      public readonly IPEndPoint endpoint;

      internal EndReceive(UdpClient udp, IPEndPoint endpoint)
      {
        this.udp = udp;
        this.endpoint = endpoint;
      }

      public override Tuple<byte[], IPEndPoint> Invoke(IAsyncResult result)
      {
        IPEndPoint sender = this.endpoint;
        byte[] bytes = this.udp.EndReceive(result, ref sender);
        return new Tuple<byte[], IPEndPoint>(bytes, sender);
      }
    }
  }
}
