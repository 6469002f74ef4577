/*
 * Unit tests for the pieces a scan is built from, run without an agent: encoding a request and
 * decoding it back, rejecting bytes that are not a message, flattening a document into items, and
 * the key filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using SnmpSharpNet;
using Xunit;

namespace Snmp.Tests
{
  public class PartsTests
  {
    [Fact]
    public void GetValueReadsTheRequestBackFromItsBytes()
    {
      Serializer.request request = new Serializer.request("public", 42, "1.3.6.1.2.1.1.5.0");

      // The request's own bytes decode as a message too, so the community, id and OID come back
      // unchanged, and its binding's value is NULL.
      FSharpOption<Tuple<Serializer.request, AsnType>> value = Serializer.getValue(Serializer.getBytes(request));

      Assert.True(request.Equals(value.Value.Item1, LanguagePrimitives.GenericEqualityComparer));
    }

    [Fact]
    public void GetValueGivesNoneForBytesThatAreNoSnmpMessage()
    {
      byte[] bytes = Serializer.getBytes(new Serializer.request("public", 42, "1.3.6.1.2.1.1.5.0"));

      // Three loose bytes do not start with a sequence, and the truncated message promises more
      // content than remains; decode throws in both cases, and getValue turns that into null,
      // which is None.
      Assert.Null(Serializer.getValue(new byte[] { 1, 2, 3 }));
      Assert.Null(Serializer.getValue(bytes.Take(bytes.Length - 3).ToArray()));
    }

    [Fact]
    public void FlatGivesEveryMonitorInDocumentOrderWithItsDevice()
    {
      // Two groups; the disabled device has two monitors on one OID that differ only in their
      // rules.
      string json = @"{""Groups"":[
        {""Name"":""a"",""Devices"":[{""Name"":""off"",""IsEnabled"":false,""Community"":""c1"",""IPAddress"":""10.0.0.1"",""Monitors"":[
          {""Name"":""m1"",""OID"":""1.1"",""Rule"":{""Description"":""d1"",""AlertIf"":""= 1""}},
          {""Name"":""m2"",""OID"":""1.1"",""Rule"":{""Description"":""d2"",""AlertIf"":""= 2""}}]}]},
        {""Name"":""b"",""Devices"":[{""Name"":""on"",""IsEnabled"":true,""Community"":""c2"",""IPAddress"":""10.0.0.2"",""Monitors"":[
          {""Name"":""m3"",""OID"":""1.3"",""Rule"":{""Description"":""d3"",""AlertIf"":""= 3""}}]}]}]}";

      List<Data.t> items = Data.flat(json).ToList();

      Assert.Equal(new[] { "m1", "m2", "m3" }, items.Select(t => t.monitorName));
      Assert.Equal(new[] { false, false, true }, items.Select(t => t.isEnabled));
      Data.t last = items[2];
      Assert.Equal(new[] { "on", "10.0.0.2", "1.3", "c2", "= 3", "d3" }, new[] { last.deviceName, last.ipAddress, last.oid, last.community, last.rule.alertIf, last.rule.description });
      // Two monitors of one device on one OID differ by their rules alone, and each finds only
      // its own result.
      Assert.False(items[0].Equals(items[1], LanguagePrimitives.GenericEqualityComparer));
      // A second flat call builds new instances, so this holds through structural equality, not
      // identity.
      Assert.True(items[0].Equals(Data.flat(json).Head, LanguagePrimitives.GenericEqualityComparer));
    }

    [Fact]
    public void DistinctKeyPassesOnlyTheFirstItemOfEachKey()
    {
      Observable.Subject<Tuple<int, string>> source = new Observable.Subject<Tuple<int, string>>();
      List<string> passed = new List<string>();
      // Items are keyed by their number, so the repeated key 1 is dropped.
      Observable.Subject<Tuple<int, string>> distinct = Observable.distinctKey(FuncConvert.FromFunc<Tuple<int, string>, int>(item => item.Item1), source);
      CommonExtensions.SubscribeToObservable(distinct, FuncConvert.FromAction<Tuple<int, string>>(item => passed.Add(item.Item2)));

      source.Next(Tuple.Create(1, "first of 1"));
      source.Next(Tuple.Create(2, "first of 2"));
      source.Next(Tuple.Create(1, "second of 1"));

      Assert.Equal(new[] { "first of 1", "first of 2" }, passed);
    }
  }
}
