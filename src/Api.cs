/*
 * Runs one SNMP scan over a JSON document and returns the evaluated replies plus the document
 * rewritten with current values. Each enabled item from Data.flat takes an id from a process-wide
 * counter agent, is registered under it with a per-scan mapper agent, and is sent over one UDP
 * socket. A background listener decodes replies, finds each item by request id and posts it,
 * through Observable.distinctKey, to a collector agent that tests the value against the alertIf
 * rule. Unanswered requests are resent every 500 ms until all are answered or waitfor milliseconds
 * pass; the results are folded into the document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using AlveNix.Cag.Common.NetworkMonitoring;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Newtonsoft.Json;
using SnmpSharpNet;

namespace Snmp
{
  /// <summary>
  /// The static members here hold no state of their own; scan is the entry point. Everything one
  /// run needs (the socket, the mapper and the collector) is created inside Scan and passed down
  /// through the function objects below.
  /// </summary>
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class Api
  {
    /// <summary>
    /// Each call waits for one message and hands it to MapperHandle, which calls mapperLoop again
    /// with the possibly updated map. The id-to-item table therefore lives only in this recursion,
    /// and no field is ever mutated. Because of Delay, nothing is received until the mailbox runs
    /// the loop.
    /// </summary>
    internal static FSharpAsync<a> mapperLoop<a>(FSharpMailboxProcessor<mapperMsg> inbox, FSharpMap<int, Data.t> m)
    {
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<a>(new MapperNext<a>(inbox, m));
    }

    /// <summary>
    /// Builds a deferred async: nothing is logged, encoded or sent until it runs. The id and item
    /// are fixed here, so running the same value again, as the resend loop does, sends a request
    /// with the same id. A late reply to either copy still matches the mapper entry.
    /// </summary>
    internal static FSharpAsync<Unit> sendRequest(UdpClient udp, Data.t data, int id)
    {
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new SendRequest(udp, data, id));
    }

    /// <summary>
    /// Used only for the error text in evaluate. It returns the runtime type name, or the text null
    /// when the value is null, so the message can still be built.
    /// </summary>
    internal static string typeName<a>(a o) where a : class
    {
      if ((object)o != null)
        return o.GetType().ToString();
      return "null";
    }

    /// <summary>
    /// Callers pass a matchValue that is Some; the Value access below depends on it.
    /// </summary>
    internal static Evaluation.t evaluate(Tuple<Serializer.request, AsnType> p, Rule r, FSharpOption<Tuple<Op, SnmpValue>> matchValue, Unit unitVar)
    {
      // The pair is the operator and the threshold that Evaluation.parse read from the rule's
      // alertIf text in CollectorHandle.
      Tuple<Op, SnmpValue> condition = matchValue.Value;
      AsnType value = p.Item2;
      // Numeric SNMP types are all turned into a float SnmpValue, so one numeric threshold works
      // for signed, unsigned and 64-bit counter replies alike. For example, an Integer32 of -5 is
      // tested as the float -5. The boolean from Evaluation.test becomes the InAlert flag of an
      // EvaluatedOK result.
      if (value is Integer32)
      {
        int intValue = ((Integer32)p.Item2).Value;
        if (Evaluation.test(condition.Item1, condition.Item2, SnmpValue.NewFloat(intValue)))
          return Evaluation.t.NewEvaluatedOK(r, true);
        return Evaluation.t.NewEvaluatedOK(r, false);
      }
      if (value is UInteger32)
      {
        uint uintValue = ((UInteger32)p.Item2).Value;
        if (Evaluation.test(condition.Item1, condition.Item2, SnmpValue.NewFloat(uintValue)))
          return Evaluation.t.NewEvaluatedOK(r, true);
        return Evaluation.t.NewEvaluatedOK(r, false);
      }
      if (value is Counter64)
      {
        ulong counterValue = ((Counter64)p.Item2).Value;
        if (Evaluation.test(condition.Item1, condition.Item2, SnmpValue.NewFloat(counterValue)))
          return Evaluation.t.NewEvaluatedOK(r, true);
        return Evaluation.t.NewEvaluatedOK(r, false);
      }
      // Octet strings are tested as text, using the string form that OctetString.ToString gives.
      if (value is OctetString)
      {
        string text = ((OctetString)p.Item2).ToString();
        if (Evaluation.test(condition.Item1, condition.Item2, SnmpValue.NewString(text)))
          return Evaluation.t.NewEvaluatedOK(r, true);
        return Evaluation.t.NewEvaluatedOK(r, false);
      }
      // Any other value type ends as an EvaluatedError rather than an exception. A reply whose
      // value is null matches none of the type tests and gives the message Unknown type - null.
      // The error still carries the rule, so toMonitor can copy its description and alertIf.
      return Evaluation.t.NewEvaluatedError(r, PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Unknown type - %s")).Invoke(typeName<AsnType>(p.Item2)));
    }

    /// <summary>
    /// Works like mapperLoop: the collected results are the list n carried from one step to the
    /// next. CollectorHandle puts each new result at the front.
    /// </summary>
    internal static FSharpAsync<a> collectorLoop<a>(FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> inbox, FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> n)
    {
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<a>(new CollectorNext<a>(inbox, n));
    }

    /// <summary>
    /// Runs the asyncs one after another, in the order the sequence yields them. The sequence is
    /// enumerated each time the returned async runs, so a lazy sequence is evaluated afresh on
    /// every run.
    /// </summary>
    internal static FSharpAsync<Unit> runAll(IEnumerable<FSharpAsync<Unit>> f)
    {
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new RunAll(f));
    }

    /// <summary>
    /// Each round reads the shared stopwatch again. sends holds the (id, send) pairs still thought
    /// unanswered and shrinks from round to round. The loop ends with the stopwatch stopped.
    /// </summary>
    internal static FSharpAsync<Unit> resendLoop(FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector, long waitMilliseconds, Stopwatch timer, IEnumerable<Tuple<int, FSharpAsync<Unit>>> sends)
    {
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new ResendLoop(collector, waitMilliseconds, timer, sends));
    }

    /// <summary>
    /// Returns the first matching result. The collector puts new results at the front, so that is
    /// the most recently added one.
    /// </summary>
    internal static FSharpOption<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> findResult(FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results, Data.t d)
    {
      // MatchesData compares the whole item through Data.t's Equals with the generic equality
      // comparer. The lookup value built in MapMonitor therefore finds a result only when every
      // one of its fields equals those of a collected item.
      return ListModule.TryFind<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>(new MatchesData(d), results);
    }

    /// <summary>
    /// Unlike typeName, a null stays null here, so a missing value reaches the JSON output as null
    /// rather than as text.
    /// </summary>
    internal static string toStringOrNull<a>(a o) where a : class
    {
      if ((object)o != null)
        return o.ToString();
      return null;
    }

    internal static SnmpMonitorStruct toMonitor(SnmpMonitorStruct m, FSharpOption<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> matchValue, Unit unitVar)
    {
      // The option is assumed to be Some; MapMonitor calls this only after its lookup found a
      // result.
      Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t> result = matchValue.Value;
      Tuple<Serializer.request, AsnType> response = result.Item1;
      Evaluation.t evaluation = result.Item3;
      // Both branches build new monitor and rule objects and copy the name, OID, description and
      // alertIf from the input monitor. The error branch sets Error and leaves InAlert unset; the
      // OK branch sets InAlert and leaves Error unset. In both, Current is the text of the reply
      // value.
      if (evaluation is Evaluation.t.EvaluatedError)
      {
        Evaluation.t.EvaluatedError error = (Evaluation.t.EvaluatedError)evaluation;
        string message = error.item2;
        SnmpMonitorStruct errorMonitor = new SnmpMonitorStruct();
        errorMonitor.Name = m.Name;
        errorMonitor.OID = m.OID;
        SnmpRuleStruct errorRule = new SnmpRuleStruct();
        errorRule.Description = m.Rule.Description;
        errorRule.AlertIf = m.Rule.AlertIf;
        errorRule.Error = message;
        errorRule.Current = toStringOrNull<AsnType>(response.Item2);
        errorMonitor.Rule = errorRule;
        return errorMonitor;
      }
      Evaluation.t.EvaluatedOK ok = (Evaluation.t.EvaluatedOK)evaluation;
      bool inAlert = ok.item2;
      SnmpMonitorStruct monitor = new SnmpMonitorStruct();
      monitor.Name = m.Name;
      monitor.OID = m.OID;
      SnmpRuleStruct rule = new SnmpRuleStruct();
      rule.Description = m.Rule.Description;
      rule.AlertIf = m.Rule.AlertIf;
      rule.InAlert = inAlert;
      rule.Current = toStringOrNull<AsnType>(response.Item2);
      monitor.Rule = rule;
      return monitor;
    }

    /// <summary>
    /// The device supplies the fields that, together with each monitor's own OID, name and rule,
    /// rebuild the item to look up. The output list keeps the input order, one monitor out per
    /// monitor in.
    /// </summary>
    internal static List<SnmpMonitorStruct> mapMonitors(FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results, SnmpDeviceStruct device)
    {
      MapMonitor f = new MapMonitor(results, device);
      List<SnmpMonitorStruct> monitors = device.Monitors;
      FSharpList<SnmpMonitorStruct> mapped = ListModule.Map<SnmpMonitorStruct, SnmpMonitorStruct>(f, SeqModule.ToList<SnmpMonitorStruct>(monitors));
      return new List<SnmpMonitorStruct>(mapped);
    }

    /// <summary>
    /// Maps every device of the group through MapDevice, keeping their order. All devices share the
    /// same results, and each lookup picks out its own items by full item equality.
    /// </summary>
    internal static List<SnmpDeviceStruct> mapDevices(FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results, SnmpGroupStruct group)
    {
      MapDevice f = new MapDevice(results);
      List<SnmpDeviceStruct> devices = group.Devices;
      FSharpList<SnmpDeviceStruct> mapped = ListModule.Map<SnmpDeviceStruct, SnmpDeviceStruct>(f, SeqModule.ToList<SnmpDeviceStruct>(devices));
      return new List<SnmpDeviceStruct>(mapped);
    }

    /// <summary>
    /// Top level of the rebuild: one mapped group per input group, in order, each carrying the same
    /// results list down to its monitors.
    /// </summary>
    internal static List<SnmpGroupStruct> mapGroups(FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results, SnmpDocumentStruct root)
    {
      MapGroup f = new MapGroup(results);
      List<SnmpGroupStruct> groups = root.Groups;
      FSharpList<SnmpGroupStruct> mapped = ListModule.Map<SnmpGroupStruct, SnmpGroupStruct>(f, SeqModule.ToList<SnmpGroupStruct>(groups));
      return new List<SnmpGroupStruct>(mapped);
    }

    /// <summary>
    /// Blocks the caller until the whole scan ends. waitfor is the budget in milliseconds for the
    /// resend loop, counted from when the first sends have all finished. For example, 2000 allows
    /// about four 500 ms wait-and-resend rounds, and 0 or less allows none. Returns the raw
    /// results, newest first, with the rebuilt document as JSON.
    /// </summary>
    public static Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string> scan(string json, long waitfor)
    {
      FSharpAsync<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>> work = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>(new Scan(json, waitfor));
      // No timeout and no cancellation token are given, so only the waitfor budget bounds the run.
      // An exception inside the scan comes out of RunSynchronously here.
      return FSharpAsync.RunSynchronously<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>(work, (FSharpOption<int>)null, (FSharpOption<CancellationToken>)null);
    }

    /// <summary>
    /// The two messages the collector handles: AddData brings a decoded reply with its item, and
    /// FetchResult brings a reply channel that receives the current results list. T is the element
    /// type of that list. Tag is 1 for AddData and 0 for FetchResult.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType | SourceConstructFlags.NonPublicRepresentation)]
    internal abstract class collectormsg<T> : IEquatable<collectormsg<T>>, IStructuralEquatable
    {
      [DebuggerNonUserCode]
      internal collectormsg()
      {
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      internal static collectormsg<T> NewAddData(Tuple<Serializer.request, AsnType> item1, Data.t item2)
      {
        return new collectormsg<T>.AddData(item1, item2);
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal bool IsAddData
      {
        [DebuggerNonUserCode]
        get
        {
          return this.Tag == 1;
        }
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      internal static collectormsg<T> NewFetchResult(FSharpAsyncReplyChannel<FSharpList<T>> item)
      {
        return new collectormsg<T>.FetchResult(item);
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal bool IsFetchResult
      {
        [DebuggerNonUserCode]
        get
        {
          return this.Tag == 0;
        }
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      internal int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          return this is collectormsg<T>.AddData ? 1 : 0;
        }
      }

      [DebuggerNonUserCode]
      [SpecialName]
      internal object __DebugDisplay()
      {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<collectormsg<T>, string>>(new PrintfFormat<FSharpFunc<collectormsg<T>, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
      }

      /// <summary>
      /// Hashes the case tag first and then each field, mixing with shifts and a fixed additive
      /// constant. Two messages that Equals treats as equal under the same comparer therefore hash
      /// alike.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if ((object)this != null)
        {
          int num = 0;
          if (this is collectormsg<T>.FetchResult)
          {
            collectormsg<T>.FetchResult fetchResult = (collectormsg<T>.FetchResult)this;
            num = 0;
            // A FetchResult hashes only its reply channel.
            num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpList<T>>>(comp, fetchResult.item) + ((num << 6) + (num >> 2)));
            return num;
          }
          else
          {
            collectormsg<T>.AddData addData = (collectormsg<T>.AddData)this;
            num = 1;
            // The item is mixed in first, then the reply pair: the request hash times 33 (shifted
            // left by five, plus itself), xor the value's hash. For a request hash of 2, that part
            // is 66 xor the value hash.
            num = -1640531527 + (addData.item2.GetHashCode(comp) + ((num << 6) + (num >> 2)));
            Tuple<Serializer.request, AsnType> response = addData.item1;
            int requestHash = response.Item1.GetHashCode(comp);
            num = -1640531527 + ((((requestHash << 5) + requestHash) ^ LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<AsnType>(comp, response.Item2)) + ((num << 6) + (num >> 2)));
            return num;
          }
        }
        else
          return 0;
      }

      public sealed override int GetHashCode()
      {
        return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Two messages are equal only when they are the same case and every field is equal under
      /// comp. Anything that is not a collectormsg of the same T compares unequal.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if ((object)this != null)
        {
          collectormsg<T> other = obj as collectormsg<T>;
          if ((object)other != null)
          {
            // Comparing tags first means the casts below run only when both sides are the same
            // case.
            int num1 = this is collectormsg<T>.AddData ? 1 : 0;
            int num2 = other is collectormsg<T>.AddData ? 1 : 0;

            if (num1 == num2)
            {
              if (this is collectormsg<T>.FetchResult)
              {
                collectormsg<T>.FetchResult fetchResult1 = (collectormsg<T>.FetchResult)this;
                collectormsg<T>.FetchResult fetchResult2 = (collectormsg<T>.FetchResult)other;
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpList<T>>>(comp, fetchResult1.item, fetchResult2.item);
              }
              else
              {
                collectormsg<T>.AddData addData1 = (collectormsg<T>.AddData)this;
                collectormsg<T>.AddData addData2 = (collectormsg<T>.AddData)other;
                Tuple<Serializer.request, AsnType> item1 = addData1.item1;
                Tuple<Serializer.request, AsnType> tuple2 = addData2.item1;
                bool sameResponse;
                // The reply values are compared only when the requests match, and the items only
                // when both match.
                if (item1.Item1.Equals(tuple2.Item1, comp))
                  sameResponse = LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<AsnType>(comp, item1.Item2, tuple2.Item2);
                else
                  sameResponse = false;
                if (sameResponse)
                {
                  Data.t obj1 = addData1.item2;
                  Data.t obj2 = addData2.item2;
                  return obj1.Equals(obj2, comp);
                }
                else
                  return false;
              }
            }
            else
              return false;
          }
          else
            return false;
        }
        else
          return obj == null;
      }

      /// <summary>
      /// Follows the same case-by-case rules as the comparer overload. It uses the F# ER equality
      /// helpers and Data.t's own Equals instead of a passed comparer.
      /// </summary>
      public bool Equals(collectormsg<T> obj)
      {
        if ((object)this != null)
        {
          if ((object)obj != null)
          {
            int num1 = this is collectormsg<T>.AddData ? 1 : 0;
            int num2 = obj is collectormsg<T>.AddData ? 1 : 0;

            if (num1 == num2)
            {
              if (this is collectormsg<T>.FetchResult)
              {
                collectormsg<T>.FetchResult fetchResult1 = (collectormsg<T>.FetchResult)this;
                collectormsg<T>.FetchResult fetchResult2 = (collectormsg<T>.FetchResult)obj;
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpAsyncReplyChannel<FSharpList<T>>>(fetchResult1.item, fetchResult2.item);
              }
              else
              {
                collectormsg<T>.AddData addData1 = (collectormsg<T>.AddData)this;
                collectormsg<T>.AddData addData2 = (collectormsg<T>.AddData)obj;
                if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<Tuple<Serializer.request, AsnType>>(addData1.item1, addData2.item1))
                  return addData1.item2.Equals(addData2.item2);
                else
                  return false;
              }
            }
            else
              return false;
          }
          else
            return false;
        }
        else
          return (object)obj == null;
      }

      /// <summary>
      /// Any object that is not this message type, null included, compares unequal.
      /// </summary>
      public sealed override bool Equals(object obj)
      {
        collectormsg<T> other = obj as collectormsg<T>;
        if ((object)other != null)
          return this.Equals(other);
        else
          return false;
      }

      /// <summary>
      /// Case with tag 0. Its only field is the channel on which CollectorHandle replies with the
      /// list.
      /// </summary>
      [Serializable]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      internal class FetchResult : collectormsg<T>
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpAsyncReplyChannel<FSharpList<T>> item;

        [DebuggerNonUserCode]
        internal FetchResult(FSharpAsyncReplyChannel<FSharpList<T>> item)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        [DebuggerNonUserCode]
        internal FSharpAsyncReplyChannel<FSharpList<T>> Item
        {
          [DebuggerNonUserCode]
          get
          {
            return this.item;
          }
        }
      }

      /// <summary>
      /// Case with tag 1. item1 is the decoded request paired with the reply value; item2 is the
      /// item the mapper had registered under the request's id.
      /// </summary>
      [Serializable]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      internal class AddData : collectormsg<T>
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Tuple<Serializer.request, AsnType> item1;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Data.t item2;

        [DebuggerNonUserCode]
        internal AddData(Tuple<Serializer.request, AsnType> item1, Data.t item2)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        internal Tuple<Serializer.request, AsnType> Item1
        {
          [DebuggerNonUserCode]
          get
          {
            return this.item1;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
        [DebuggerNonUserCode]
        internal Data.t Item2
        {
          [DebuggerNonUserCode]
          get
          {
            return this.item2;
          }
        }
      }
    }

    /// <summary>
    /// The two messages the mapper handles: AddMap registers an item under an id, and FetchMapper
    /// asks for the item under an id. FetchMapper receives Some item or None on its channel. Tag is
    /// 1 for AddMap and 0 for FetchMapper.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType | SourceConstructFlags.NonPublicRepresentation)]
    internal abstract class mapperMsg : IEquatable<mapperMsg>, IStructuralEquatable
    {
      [DebuggerNonUserCode]
      internal mapperMsg()
      {
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      internal static mapperMsg NewAddMap(int item1, Data.t item2)
      {
        return new mapperMsg.AddMap(item1, item2);
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal bool IsAddMap
      {
        [DebuggerNonUserCode]
        get
        {
          return this.Tag == 1;
        }
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      internal static mapperMsg NewFetchMapper(int item1, FSharpAsyncReplyChannel<FSharpOption<Data.t>> item2)
      {
        return new mapperMsg.FetchMapper(item1, item2);
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal bool IsFetchMapper
      {
        [DebuggerNonUserCode]
        get
        {
          return this.Tag == 0;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          return this is mapperMsg.AddMap ? 1 : 0;
        }
      }

      [DebuggerNonUserCode]
      [SpecialName]
      internal object __DebugDisplay()
      {
        return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<mapperMsg, string>>(new PrintfFormat<FSharpFunc<mapperMsg, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
      }

      public int GetHashCode(IEqualityComparer comp)
      {
        if ((object)this != null)
        {
          int num = 0;
          if (this is mapperMsg.FetchMapper)
          {
            mapperMsg.FetchMapper fetchMapper = (mapperMsg.FetchMapper)this;
            num = 0;
            // The reply channel is mixed in before the id; AddMap below mixes its item before its
            // id in the same way.
            num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<Data.t>>>(comp, fetchMapper.item2) + ((num << 6) + (num >> 2)));
            num = -1640531527 + (fetchMapper.item1 + ((num << 6) + (num >> 2)));
            return num;
          }
          else
          {
            mapperMsg.AddMap addMap = (mapperMsg.AddMap)this;
            num = 1;
            num = -1640531527 + (addMap.item2.GetHashCode(comp) + ((num << 6) + (num >> 2)));
            num = -1640531527 + (addMap.item1 + ((num << 6) + (num >> 2)));
            return num;
          }
        }
        else
          return 0;
      }

      public sealed override int GetHashCode()
      {
        return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      public bool Equals(object obj, IEqualityComparer comp)
      {
        if ((object)this != null)
        {
          mapperMsg other = obj as mapperMsg;
          if ((object)other != null)
          {
            int num1 = this is mapperMsg.AddMap ? 1 : 0;
            int num2 = other is mapperMsg.AddMap ? 1 : 0;

            if (num1 == num2)
            {
              if (this is mapperMsg.FetchMapper)
              {
                mapperMsg.FetchMapper fetchMapper1 = (mapperMsg.FetchMapper)this;
                mapperMsg.FetchMapper fetchMapper2 = (mapperMsg.FetchMapper)other;
                // Two lookups are equal only when both the id and the reply channel are equal.
                return fetchMapper1.item1 == fetchMapper2.item1 && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<Data.t>>>(comp, fetchMapper1.item2, fetchMapper2.item2);
              }
              else
              {
                mapperMsg.AddMap addMap1 = (mapperMsg.AddMap)this;
                mapperMsg.AddMap addMap2 = (mapperMsg.AddMap)other;
                if (addMap1.item1 == addMap2.item1)
                {
                  Data.t obj1 = addMap1.item2;
                  Data.t obj2 = addMap2.item2;
                  return obj1.Equals(obj2, comp);
                }
                else
                  return false;
              }
            }
            else
              return false;
          }
          else
            return false;
        }
        else
          return obj == null;
      }

      public bool Equals(mapperMsg obj)
      {
        if ((object)this != null)
        {
          if ((object)obj != null)
          {
            int num1 = this is mapperMsg.AddMap ? 1 : 0;
            int num2 = obj is mapperMsg.AddMap ? 1 : 0;

            if (num1 == num2)
            {
              if (this is mapperMsg.FetchMapper)
              {
                mapperMsg.FetchMapper fetchMapper1 = (mapperMsg.FetchMapper)this;
                mapperMsg.FetchMapper fetchMapper2 = (mapperMsg.FetchMapper)obj;
                return fetchMapper1.item1 == fetchMapper2.item1 && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpAsyncReplyChannel<FSharpOption<Data.t>>>(fetchMapper1.item2, fetchMapper2.item2);
              }
              else
              {
                mapperMsg.AddMap addMap1 = (mapperMsg.AddMap)this;
                mapperMsg.AddMap addMap2 = (mapperMsg.AddMap)obj;
                if (addMap1.item1 == addMap2.item1)
                  return addMap1.item2.Equals(addMap2.item2);
                else
                  return false;
              }
            }
            else
              return false;
          }
          else
            return false;
        }
        else
          return (object)obj == null;
      }

      public sealed override bool Equals(object obj)
      {
        mapperMsg other = obj as mapperMsg;
        if ((object)other != null)
          return this.Equals(other);
        else
          return false;
      }

      [Serializable]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      internal class FetchMapper : mapperMsg
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly int item1;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpAsyncReplyChannel<FSharpOption<Data.t>> item2;

        [DebuggerNonUserCode]
        internal FetchMapper(int item1, FSharpAsyncReplyChannel<FSharpOption<Data.t>> item2)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        [DebuggerNonUserCode]
        internal int Item1
        {
          [DebuggerNonUserCode]
          get
          {
            return this.item1;
          }
        }

        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.Field, 0, 1)]
        internal FSharpAsyncReplyChannel<FSharpOption<Data.t>> Item2
        {
          [DebuggerNonUserCode]
          get
          {
            return this.item2;
          }
        }
      }

      [Serializable]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      internal class AddMap : mapperMsg
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly int item1;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Data.t item2;

        [DebuggerNonUserCode]
        internal AddMap(int item1, Data.t item2)
        {
          this.item1 = item1;
          this.item2 = item2;
        }

        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        internal int Item1
        {
          [DebuggerNonUserCode]
          get
          {
            return this.item1;
          }
        }

        [DebuggerNonUserCode]
        [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
        internal Data.t Item2
        {
          [DebuggerNonUserCode]
          get
          {
            return this.item2;
          }
        }
      }
    }

    /// <summary>
    /// Handles one mapper message and returns the next loop step. The mailbox hands over one
    /// message at a time, so a registration and a lookup never interleave.
    /// </summary>
    internal class MapperHandle<a> : FSharpFunc<mapperMsg, FSharpAsync<a>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpMailboxProcessor<mapperMsg> inbox;
      public readonly FSharpMap<int, Data.t> m;

      internal MapperHandle(FSharpMailboxProcessor<mapperMsg> inbox, FSharpMap<int, Data.t> m)
      {
        this.inbox = inbox;
        this.m = m;
      }

      public override FSharpAsync<a> Invoke(mapperMsg msg)
      {
        if (msg is mapperMsg.AddMap)
        {
          mapperMsg.AddMap addMap = (mapperMsg.AddMap)msg;
          int id = addMap.item1;
          Data.t data = addMap.item2;
          // Map.Add replaces the item of an id already present. Ids come from the shared counter,
          // so within one scan each id is added once.
          return Api.mapperLoop<a>(this.inbox, this.m.Add(id, data));
        }
        mapperMsg.FetchMapper fetchMapper = (mapperMsg.FetchMapper)msg;
        FSharpAsyncReplyChannel<FSharpOption<Data.t>> reply = fetchMapper.item2;
        int requestId = fetchMapper.item1;
        // A lookup leaves the map unchanged. For example, after AddMap(7, x), a FetchMapper for 7
        // replies Some x, while one for an id never added replies None.
        FSharpOption<Data.t> found = MapModule.TryFind<int, Data.t>(requestId, this.m);
        // Replying before recursing lets the HandleDatagram waiting on PostAndAsyncReply resume
        // while the mapper waits for its next message.
        reply.Reply(found);
        return Api.mapperLoop<a>(this.inbox, this.m);
      }
    }

    internal class MapperNext<a> : FSharpFunc<Unit, FSharpAsync<a>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpMailboxProcessor<mapperMsg> inbox;
      public readonly FSharpMap<int, Data.t> m;

      internal MapperNext(FSharpMailboxProcessor<mapperMsg> inbox, FSharpMap<int, Data.t> m)
      {
        this.inbox = inbox;
        this.m = m;
      }

      /// <summary>
      /// Receive has no timeout, so the mapper waits indefinitely between messages.
      /// </summary>
      public override FSharpAsync<a> Invoke(Unit unitVar)
      {
        FSharpAsync<mapperMsg> received = this.inbox.Receive((FSharpOption<int>)null);
        MapperHandle<a> handle = new MapperHandle<a>(this.inbox, this.m);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<mapperMsg, a>(received, handle);
      }
    }

    [Serializable]
    internal class MapperStart : FSharpFunc<FSharpMailboxProcessor<mapperMsg>, FSharpAsync<Unit>>
    {
      internal MapperStart()
      {
      }

      /// <summary>
      /// Every scan starts its mapper with an empty map.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<mapperMsg> inbox)
      {
        return Api.mapperLoop<Unit>(inbox, MapModule.Empty<int, Data.t>());
      }
    }

    [Serializable]
    internal class LogDescription : FSharpFunc<string, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpFunc<string, Unit> print;

      internal LogDescription(FSharpFunc<string, Unit> print)
      {
        this.print = print;
      }

      /// <summary>
      /// Final step of the two-argument log call: prints the line once the description arrives.
      /// </summary>
      public override Unit Invoke(string description)
      {
        return this.print.Invoke(description);
      }
    }

    [Serializable]
    internal class LogId : FSharpFunc<int, FSharpFunc<string, Unit>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpFunc<int, FSharpFunc<string, Unit>> print;

      internal LogId(FSharpFunc<int, FSharpFunc<string, Unit>> print)
      {
        this.print = print;
      }

      /// <summary>
      /// Takes the id first and returns LogDescription, which prints once the description is given.
      /// Together they let InvokeFast pass both arguments.
      /// </summary>
      public override FSharpFunc<string, Unit> Invoke(int id)
      {
        return new LogDescription(this.print.Invoke(id));
      }
    }

    [Serializable]
    internal class ReturnUnit : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      internal ReturnUnit()
      {
      }

      /// <summary>
      /// Returns unit after the send finishes; Ignore has already dropped the byte count.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit sent)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<Unit>((Unit)null);
      }
    }

    internal class SendPacket : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly UdpClient udp;
      public readonly byte[] packet;
      public readonly IPEndPoint endpoint;

      internal SendPacket(UdpClient udp, byte[] packet, IPEndPoint endpoint)
      {
        this.udp = udp;
        this.packet = packet;
        this.endpoint = endpoint;
      }

      /// <summary>
      /// Sends the encoded bytes to the endpoint. The byte count that Network.send returns is not
      /// used.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        FSharpAsync<int> send = Network.send(this.udp, this.packet, this.endpoint);
        FSharpAsync<Unit> ignored = FSharpAsync.Ignore<int>(send);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<Unit, Unit>(ignored, new ReturnUnit());
      }
    }

    [Serializable]
    internal class IgnoreSendError : FSharpFunc<Exception, FSharpAsync<Unit>>
    {
      internal IgnoreSendError()
      {
      }

      /// <summary>
      /// Any exception from the send itself is swallowed, so a failed send looks like a request
      /// with no reply. No result with its id reaches the collector, so the resend loop keeps
      /// retrying it while time remains.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Exception error)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }

    [Serializable]
    internal class SendDone : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      internal SendDone()
      {
      }

      /// <summary>
      /// The no-op second half of Combine, so the whole request completes with unit after the
      /// guarded send.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }

    internal class SendRequest : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly UdpClient udp;
      public readonly Data.t data;
      public readonly int id;

      internal SendRequest(UdpClient udp, Data.t data, int id)
      {
        this.udp = udp;
        this.data = data;
        this.id = id;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        // The same id is written into the request and used for the mapper entry, so the reply can
        // be matched back to its item.
        Serializer.request request = new Serializer.request(this.data.community, this.id, this.data.oid);
        PrintfFormat<FSharpFunc<int, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit> format = new PrintfFormat<FSharpFunc<int, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit, Tuple<int, string>>("Sending snmp packet with ID %A and description %A");
        FSharpFunc<int, FSharpFunc<string, Unit>> func = PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<int, FSharpFunc<string, Unit>>>(Console.Out, format);
        // The log line goes to Console.Out on every run, resends included, so the same id can
        // appear several times in the log.
        FSharpFunc<int, string>.InvokeFast<Unit>(new LogId(func), this.id, this.data.rule.description);
        // The packet is encoded anew on each run from the same community, id and OID.
        byte[] bytes = Serializer.getBytes(request);
        // Every request goes to UDP port 161 at the device's address, which IPAddress.Parse must
        // accept.
        IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(this.data.ipAddress), 161);
        // Only the send is inside TryWith. An exception from IPAddress.Parse above is raised
        // before it, leaves the request and reaches scan.
        FSharpAsync<Unit> send = ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith<Unit>(ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new SendPacket(this.udp, bytes, endpoint)), new IgnoreSendError());
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Combine<Unit>(send, ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new SendDone()));
      }
    }

    internal class CollectorHandle<a> : FSharpFunc<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, FSharpAsync<a>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> inbox;
      public readonly FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> n;

      internal CollectorHandle(FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> inbox, FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> n)
      {
        this.inbox = inbox;
        this.n = n;
      }

      /// <summary>
      /// Evaluation happens here, inside the collector, so each result is evaluated once, in
      /// arrival order.
      /// </summary>
      public override FSharpAsync<a> Invoke(collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> msg)
      {
        if (msg is collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>.AddData)
        {
          collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>.AddData addData = (collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>.AddData)msg;
          Tuple<Serializer.request, AsnType> response = addData.item1;
          Data.t data = addData.item2;
          Rule r = data.rule;
          FSharpOption<Tuple<Op, SnmpValue>> matchValue = Evaluation.parse(data.rule.alertIf);
          Evaluation.t t;
          // A null option is None, meaning the alertIf text could not be parsed. The item is then
          // recorded with the error Parse Error instead of being dropped.
          if ((object)matchValue == null)
          {
            t = Evaluation.t.NewEvaluatedError(r, "Parse Error");
          }
          else
          {
            t = Api.evaluate(response, r, matchValue, (Unit)null);
          }
          // New results go to the front; for example, replies for ids 1 and then 2 leave the list
          // as [2; 1]. Nothing here removes an earlier entry with the same id.
          FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results = FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>.Cons(new Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>(response, data, t), this.n);
          return Api.collectorLoop<a>(this.inbox, results);
        }
        collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>.FetchResult fetchResult = (collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>.FetchResult)msg;
        FSharpAsyncReplyChannel<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> reply = fetchResult.item;
        // The list sent back cannot change afterwards, because a later AddData builds a new list.
        // The resend loop and FinishScan each work on a fixed snapshot.
        reply.Reply(this.n);
        return Api.collectorLoop<a>(this.inbox, this.n);
      }
    }

    internal class CollectorNext<a> : FSharpFunc<Unit, FSharpAsync<a>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> inbox;
      public readonly FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> n;

      internal CollectorNext(FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> inbox, FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> n)
      {
        this.inbox = inbox;
        this.n = n;
      }

      /// <summary>
      /// One step: wait without a timeout for the next message, then let CollectorHandle process
      /// it.
      /// </summary>
      public override FSharpAsync<a> Invoke(Unit unitVar)
      {
        FSharpAsync<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> received = this.inbox.Receive((FSharpOption<int>)null);
        CollectorHandle<a> handle = new CollectorHandle<a>(this.inbox, this.n);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, a>(received, handle);
      }
    }

    [Serializable]
    internal class CollectorStart : FSharpFunc<FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>>, FSharpAsync<Unit>>
    {
      internal CollectorStart()
      {
      }

      public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> inbox)
      {
        // Every scan's collector starts with no results.
        return Api.collectorLoop<Unit>(inbox, FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>.Empty);
      }
    }

    [Serializable]
    internal class RequestIdOf : FSharpFunc<Tuple<Tuple<Serializer.request, AsnType>, Data.t>, int>
    {
      internal RequestIdOf()
      {
      }

      /// <summary>
      /// Key for Observable.distinctKey in Scan: the request id of the decoded reply.
      /// </summary>
      public override int Invoke(Tuple<Tuple<Serializer.request, AsnType>, Data.t> tupledArg)
      {
        Tuple<Serializer.request, AsnType> request = tupledArg.Item1;
        return request.Item1.id;
      }
    }

    internal class PostToCollector : FSharpFunc<Tuple<Tuple<Serializer.request, AsnType>, Data.t>, Unit>
    {
      public readonly FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector;

      internal PostToCollector(FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector)
      {
        this.collector = collector;
      }

      /// <summary>
      /// Posts without waiting; the rule is evaluated later, when the collector takes the message.
      /// </summary>
      public override Unit Invoke(Tuple<Tuple<Serializer.request, AsnType>, Data.t> tupledArg)
      {
        Tuple<Serializer.request, AsnType> request = tupledArg.Item1;
        Data.t t = tupledArg.Item2;
        collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> msg = collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>.NewAddData(request, t);
        this.collector.Post(msg);
        return (Unit)null;
      }
    }

    [Serializable]
    internal class AlwaysTrue : FSharpFunc<Unit, bool>
    {
      internal AlwaysTrue()
      {
      }

      /// <summary>
      /// Condition for the receive loop, which therefore ends only through an exception or
      /// cancellation.
      /// </summary>
      public override bool Invoke(Unit unitVar)
      {
        return true;
      }
    }

    [Serializable]
    internal class FetchMapperFor : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Data.t>>, mapperMsg>
    {
      public readonly Tuple<Serializer.request, AsnType> response;

      internal FetchMapperFor(Tuple<Serializer.request, AsnType> response)
      {
        this.response = response;
      }

      /// <summary>
      /// PostAndAsyncReply supplies the channel; this wraps it with the reply's id into a lookup
      /// message.
      /// </summary>
      public override mapperMsg Invoke(FSharpAsyncReplyChannel<FSharpOption<Data.t>> r)
      {
        // The lookup key is the request id of the decoded request.
        return mapperMsg.NewFetchMapper(this.response.Item1.id, r);
      }
    }

    [Serializable]
    internal class PublishResponse : FSharpFunc<FSharpOption<Data.t>, FSharpAsync<Unit>>
    {
      public readonly Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> source;
      public readonly Tuple<Serializer.request, AsnType> response;

      internal PublishResponse(Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> source, Tuple<Serializer.request, AsnType> response)
      {
        this.source = source;
        this.response = response;
      }

      /// <summary>
      /// None arises when the reply's id was not registered with this scan's mapper. The datagram
      /// is then logged and dropped, and nothing reaches the collector.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(FSharpOption<Data.t> found)
      {
        if ((object)found == null)
        {
          PrintfFormat<Unit, TextWriter, Unit, Unit> format = new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("record not found in map");
          PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, format);
          return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
        Data.t data = found.Value;
        // Publishes to the raw subject. The subscription set up in Scan passes it through the
        // distinctKey view before posting to the collector.
        this.source.Next(new Tuple<Tuple<Serializer.request, AsnType>, Data.t>(this.response, data));
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }

    internal class HandleDatagram : FSharpFunc<Tuple<byte[], IPEndPoint>, FSharpAsync<Unit>>
    {
      public readonly FSharpMailboxProcessor<mapperMsg> mapper;
      public readonly Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> source;

      internal HandleDatagram(FSharpMailboxProcessor<mapperMsg> mapper, Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> source)
      {
        this.mapper = mapper;
        this.source = source;
      }

      public override FSharpAsync<Unit> Invoke(Tuple<byte[], IPEndPoint> datagram)
      {
        // Only the payload is decoded; the sender's endpoint in Item2 is not used, so matching
        // rests on the request id alone.
        FSharpOption<Tuple<Serializer.request, AsnType>> value = Serializer.getValue(datagram.Item1);
        if ((object)value == null)
        {
          // A datagram that does not decode is dropped without a log line.
          return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
        Tuple<Serializer.request, AsnType> response = value.Value;
        // The receive loop waits here for the mapper's answer before taking the next datagram.
        FSharpAsync<FSharpOption<Data.t>> lookup = this.mapper.PostAndAsyncReply<FSharpOption<Data.t>>(new FetchMapperFor(response), (FSharpOption<int>)null);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<FSharpOption<Data.t>, Unit>(lookup, new PublishResponse(this.source, response));
      }
    }

    internal class ReceiveOnce : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public readonly IPEndPoint endpoint;
      public readonly UdpClient udp;
      public readonly FSharpMailboxProcessor<mapperMsg> mapper;
      public readonly Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> source;

      internal ReceiveOnce(IPEndPoint endpoint, UdpClient udp, FSharpMailboxProcessor<mapperMsg> mapper, Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> source)
      {
        this.endpoint = endpoint;
        this.udp = udp;
        this.mapper = mapper;
        this.source = source;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        // Waits for one datagram and handles it fully, lookup and publish included, before the
        // While loop asks for the next.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<Tuple<byte[], IPEndPoint>, Unit>(Network.receive(this.udp, this.endpoint), new HandleDatagram(this.mapper, this.source));
      }
    }

    internal class ReceiveForever : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public readonly IPEndPoint endpoint;
      public readonly UdpClient udp;
      public readonly FSharpMailboxProcessor<mapperMsg> mapper;
      public readonly Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> source;

      internal ReceiveForever(IPEndPoint endpoint, UdpClient udp, FSharpMailboxProcessor<mapperMsg> mapper, Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> source)
      {
        this.endpoint = endpoint;
        this.udp = udp;
        this.mapper = mapper;
        this.source = source;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        // Repeats ReceiveOnce with AlwaysTrue. It ends only by an exception, which Listen catches,
        // or by cancellation of the token given in Scan.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.While(new AlwaysTrue(), ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new ReceiveOnce(this.endpoint, this.udp, this.mapper, this.source)));
      }
    }

    [Serializable]
    internal class ReportReceiveError : FSharpFunc<Exception, FSharpAsync<Unit>>
    {
      internal ReportReceiveError()
      {
      }

      /// <summary>
      /// Logs the message and completes. After any error in the loop the listener stops for good,
      /// and replies that come later are not read.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Exception error)
      {
        PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit> format = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Error receiving %s");
        PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<string, Unit>>(Console.Out, format).Invoke(error.Message);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }

    internal class Listen : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public readonly IPEndPoint endpoint;
      public readonly UdpClient udp;
      public readonly FSharpMailboxProcessor<mapperMsg> mapper;
      public readonly Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> source;

      internal Listen(IPEndPoint endpoint, UdpClient udp, FSharpMailboxProcessor<mapperMsg> mapper, Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> source)
      {
        this.endpoint = endpoint;
        this.udp = udp;
        this.mapper = mapper;
        this.source = source;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        // The TryWith surrounds the whole loop, not each receive, which is why one error ends
        // listening.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith<Unit>(ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new ReceiveForever(this.endpoint, this.udp, this.mapper, this.source)), new ReportReceiveError());
      }
    }

    [Serializable]
    internal class ReplyWith : FSharpFunc<FSharpAsyncReplyChannel<int>, FSharpAsyncReplyChannel<int>>
    {
      internal ReplyWith()
      {
      }

      /// <summary>
      /// The counter's message is the reply channel itself; this only returns it to PostAndReply.
      /// </summary>
      public override FSharpAsyncReplyChannel<int> Invoke(FSharpAsyncReplyChannel<int> reply)
      {
        return reply;
      }
    }

    internal class PrepareSend : FSharpFunc<Data.t, Tuple<int, FSharpAsync<Unit>>>
    {
      public readonly UdpClient udp;
      public readonly FSharpMailboxProcessor<mapperMsg> mapper;

      internal PrepareSend(UdpClient udp, FSharpMailboxProcessor<mapperMsg> mapper)
      {
        this.udp = udp;
        this.mapper = mapper;
      }

      /// <summary>
      /// Runs once per enabled item when Scan forces the sequence with ToList. Each item therefore
      /// gets one id for the whole scan, and its resends reuse it.
      /// </summary>
      public override Tuple<int, FSharpAsync<Unit>> Invoke(Data.t data)
      {
        // Blocks the current thread until the shared counter replies. Ids increase by one across
        // every scan in the process.
        int id = Api.Counter.t.PostAndReply<int>(new ReplyWith(), (FSharpOption<int>)null);
        // Posted before the send exists. The mailbox handles messages in order, and a lookup for
        // this id is posted only after a reply arrives, so the entry is present when it is looked
        // up.
        this.mapper.Post(mapperMsg.NewAddMap(id, data));
        return new Tuple<int, FSharpAsync<Unit>>(id, Api.sendRequest(this.udp, data, id));
      }
    }

    [Serializable]
    internal class EnabledOnly : FSharpFunc<Data.t, bool>
    {
      internal EnabledOnly()
      {
      }

      public override bool Invoke(Data.t t)
      {
        // Keeps the item only when its device is enabled.
        return t.isEnabled;
      }
    }

    [Serializable]
    internal class ReturnUnitAfterAwait : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      internal ReturnUnitAfterAwait()
      {
      }

      public override FSharpAsync<Unit> Invoke(Unit done)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<Unit>((Unit)null);
      }
    }

    [Serializable]
    internal class AwaitIgnore : FSharpFunc<FSharpAsync<Unit>, FSharpAsync<Unit>>
    {
      internal AwaitIgnore()
      {
      }

      /// <summary>
      /// Loop body for RunAll: awaits the async and ignores its unit result.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(FSharpAsync<Unit> work)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<Unit, Unit>(work, new ReturnUnitAfterAwait());
      }
    }

    internal class RunAll : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      public readonly IEnumerable<FSharpAsync<Unit>> f;

      internal RunAll(IEnumerable<FSharpAsync<Unit>> f)
      {
        this.f = f;
      }

      /// <summary>
      /// f may be a lazy sequence, such as the filter built in ResendUnanswered; For enumerates it
      /// here, at run time.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        // Each async runs to its end before the next starts.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.For<FSharpAsync<Unit>>(this.f, new AwaitIgnore());
      }
    }

    [Serializable]
    internal class SendOfTuple : FSharpFunc<Tuple<int, FSharpAsync<Unit>>, FSharpAsync<Unit>>
    {
      internal SendOfTuple()
      {
      }

      /// <summary>
      /// Drops the id and yields the send async for RunAll.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Tuple<int, FSharpAsync<Unit>> tupledArg)
      {
        return tupledArg.Item2;
      }
    }

    [Serializable]
    internal class FetchPartialResults : FSharpFunc<FSharpAsyncReplyChannel<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>>, collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>>
    {
      internal FetchPartialResults()
      {
      }

      /// <summary>
      /// Message for one round of the resend loop, asking for the current results list.
      /// </summary>
      public override collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> Invoke(FSharpAsyncReplyChannel<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> r)
      {
        return collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>.NewFetchResult(r);
      }
    }

    [Serializable]
    internal class HasRequestId : FSharpFunc<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>, bool>
    {
      public readonly Tuple<int, FSharpAsync<Unit>> send;

      internal HasRequestId(Tuple<int, FSharpAsync<Unit>> send)
      {
        this.send = send;
      }

      public override bool Invoke(Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t> result)
      {
        // A result answers a send when the decoded request carries the send's id.
        return result.Item1.Item1.id == this.send.Item1;
      }
    }

    [Serializable]
    internal class IsUnanswered : FSharpFunc<Tuple<int, FSharpAsync<Unit>>, bool>
    {
      public readonly FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results;

      internal IsUnanswered(FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results)
      {
        this.results = results;
      }

      /// <summary>
      /// True when no collected result carries this send's id. For sends with ids 1, 2 and 3 and
      /// results holding only id 2, the sends for 1 and 3 pass.
      /// </summary>
      public override bool Invoke(Tuple<int, FSharpAsync<Unit>> send)
      {
        return !ListModule.Exists<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>(new HasRequestId(send), this.results);
      }
    }

    [Serializable]
    internal class SendOf : FSharpFunc<Tuple<int, FSharpAsync<Unit>>, FSharpAsync<Unit>>
    {
      internal SendOf()
      {
      }

      public override FSharpAsync<Unit> Invoke(Tuple<int, FSharpAsync<Unit>> t)
      {
        // Same projection as SendOfTuple, used here for the resends.
        return t.Item2;
      }
    }

    internal class ResendRepeat : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly long waitMilliseconds;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly Stopwatch timer;
      public readonly IEnumerable<Tuple<int, FSharpAsync<Unit>>> send;

      internal ResendRepeat(FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector, long waitMilliseconds, Stopwatch timer, IEnumerable<Tuple<int, FSharpAsync<Unit>>> send)
      {
        this.collector = collector;
        this.waitMilliseconds = waitMilliseconds;
        this.timer = timer;
        this.send = send;
      }

      /// <summary>
      /// Starts the next round after the resends finish, with only the sends that were unanswered
      /// this round.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(Unit resent)
      {
        return Api.resendLoop(this.collector, this.waitMilliseconds, this.timer, this.send);
      }
    }

    internal class ResendUnanswered : FSharpFunc<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, FSharpAsync<Unit>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly long waitMilliseconds;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly Stopwatch timer;
      public readonly IEnumerable<Tuple<int, FSharpAsync<Unit>>> sends;

      internal ResendUnanswered(FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector, long waitMilliseconds, Stopwatch timer, IEnumerable<Tuple<int, FSharpAsync<Unit>>> sends)
      {
        this.collector = collector;
        this.waitMilliseconds = waitMilliseconds;
        this.timer = timer;
        this.sends = sends;
      }

      public override FSharpAsync<Unit> Invoke(FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results)
      {
        // Filter is lazy but captures this round's results list, which is fixed. Enumerating it
        // again in runAll and in the next round therefore yields the same sends. Results that
        // arrive during the resends are seen only in the next round.
        IEnumerable<Tuple<int, FSharpAsync<Unit>>> unanswered = SeqModule.Filter<Tuple<int, FSharpAsync<Unit>>>(new IsUnanswered(results), this.sends);
        IEnumerable<FSharpAsync<Unit>> resends = SeqModule.Map<Tuple<int, FSharpAsync<Unit>>, FSharpAsync<Unit>>(new SendOf(), unanswered);
        FSharpAsync<Unit> resendAll = Api.runAll(resends);
        // Passing the unanswered set rather than all sends shrinks the work each round. Once the
        // set is empty, ResendLoop stops early.
        ResendRepeat next = new ResendRepeat(this.collector, this.waitMilliseconds, this.timer, unanswered);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<Unit, Unit>(resendAll, next);
      }
    }

    internal class FetchAndResend : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly long waitMilliseconds;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly Stopwatch timer;
      public readonly IEnumerable<Tuple<int, FSharpAsync<Unit>>> sends;

      internal FetchAndResend(FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector, long waitMilliseconds, Stopwatch timer, IEnumerable<Tuple<int, FSharpAsync<Unit>>> sends)
      {
        this.collector = collector;
        this.waitMilliseconds = waitMilliseconds;
        this.timer = timer;
        this.sends = sends;
      }

      public override FSharpAsync<Unit> Invoke(Unit slept)
      {
        // Runs after the 500 ms sleep; this snapshot decides which sends are still unanswered.
        FSharpAsync<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> fetch = this.collector.PostAndAsyncReply<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>>(new FetchPartialResults(), (FSharpOption<int>)null);
        ResendUnanswered resend = new ResendUnanswered(this.collector, this.waitMilliseconds, this.timer, this.sends);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, Unit>(fetch, resend);
      }
    }

    internal class ResendLoop : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly long waitMilliseconds;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly Stopwatch timer;
      public readonly IEnumerable<Tuple<int, FSharpAsync<Unit>>> sends;

      internal ResendLoop(FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector, long waitMilliseconds, Stopwatch timer, IEnumerable<Tuple<int, FSharpAsync<Unit>>> sends)
      {
        this.collector = collector;
        this.waitMilliseconds = waitMilliseconds;
        this.timer = timer;
        this.sends = sends;
      }

      public override FSharpAsync<Unit> Invoke(Unit unitVar)
      {
        // The budget is checked first, so once it is spent the loop ends even with requests
        // unanswered, and their monitors come out without values. With waitfor 0 the check fails
        // at once and no resend round runs.
        if (this.timer.ElapsedMilliseconds < this.waitMilliseconds)
        {
          // Every request is answered: stop at once instead of waiting out the budget.
          if (SeqModule.IsEmpty<Tuple<int, FSharpAsync<Unit>>>(this.sends))
          {
            this.timer.Stop();
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
          }
          // Each round waits 500 ms before looking at results, so a reply has at least that long
          // to arrive before its request goes out again.
          return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<Unit, Unit>(FSharpAsync.Sleep(500), new FetchAndResend(this.collector, this.waitMilliseconds, this.timer, this.sends));
        }
        this.timer.Stop();
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
      }
    }

    [Serializable]
    internal class FetchFinalResults : FSharpFunc<FSharpAsyncReplyChannel<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>>, collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>>
    {
      internal FetchFinalResults()
      {
      }

      /// <summary>
      /// Builds the same FetchResult message as FetchPartialResults; it is used once, for the final
      /// results after listening stops.
      /// </summary>
      public override collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> Invoke(FSharpAsyncReplyChannel<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> r)
      {
        return collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>.NewFetchResult(r);
      }
    }

    [Serializable]
    internal class MatchesData : FSharpFunc<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>, bool>
    {
      public readonly Data.t d;

      internal MatchesData(Data.t d)
      {
        this.d = d;
      }

      public override bool Invoke(Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t> result)
      {
        // Equality covers every field of the item, rule included, not only the request id.
        return result.Item2.Equals(this.d, LanguagePrimitives.GenericEqualityComparer);
      }
    }

    internal class MapMonitor : FSharpFunc<SnmpMonitorStruct, SnmpMonitorStruct>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results;
      public readonly SnmpDeviceStruct device;

      internal MapMonitor(FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results, SnmpDeviceStruct device)
      {
        this.results = results;
        this.device = device;
      }

      public override SnmpMonitorStruct Invoke(SnmpMonitorStruct m)
      {
        // Argument order follows Data.t: enabled flag, device name, address, monitor OID,
        // community, monitor name, and a Rule of alertIf and description. If any field differs
        // from the item the scan sent, the lookup finds nothing.
        Data.t lookup = new Data.t(this.device.IsEnabled, this.device.Name, this.device.IPAddress, m.OID, this.device.Community, m.Name, new Rule(m.Rule.AlertIf, m.Rule.Description));
        FSharpOption<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> found = Api.findResult(this.results, lookup);
        // No result: the monitor keeps its name, OID, description and alertIf, with Current,
        // InAlert and Error unset. This is the case for disabled devices, for requests still
        // unanswered when the budget ran out, and for replies dropped before the collector.
        if ((object)found == null)
        {
          SnmpMonitorStruct monitor = new SnmpMonitorStruct();
          monitor.Name = m.Name;
          monitor.OID = m.OID;
          SnmpRuleStruct rule = new SnmpRuleStruct();
          rule.Description = m.Rule.Description;
          rule.AlertIf = m.Rule.AlertIf;
          monitor.Rule = rule;
          return monitor;
        }
        else
        {
          return Api.toMonitor(m, found, (Unit)null);
        }
      }
    }

    [Serializable]
    internal class MapDevice : FSharpFunc<SnmpDeviceStruct, SnmpDeviceStruct>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results;

      internal MapDevice(FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results)
      {
        this.results = results;
      }

      /// <summary>
      /// Copies the device fields and rebuilds its monitors; the input device is not modified.
      /// </summary>
      public override SnmpDeviceStruct Invoke(SnmpDeviceStruct device)
      {
        SnmpDeviceStruct mapped = new SnmpDeviceStruct();
        mapped.Name = device.Name;
        mapped.IsEnabled = device.IsEnabled;
        mapped.Community = device.Community;
        mapped.IPAddress = device.IPAddress;
        mapped.Monitors = Api.mapMonitors(this.results, device);
        return mapped;
      }
    }

    [Serializable]
    internal class MapGroup : FSharpFunc<SnmpGroupStruct, SnmpGroupStruct>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public readonly FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results;

      internal MapGroup(FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results)
      {
        this.results = results;
      }

      /// <summary>
      /// Copies the group name and rebuilds its devices from the same results.
      /// </summary>
      public override SnmpGroupStruct Invoke(SnmpGroupStruct group)
      {
        SnmpGroupStruct mapped = new SnmpGroupStruct();
        mapped.Name = group.Name;
        mapped.Devices = Api.mapDevices(this.results, group);
        return mapped;
      }
    }

    [Serializable]
    internal class BuildDocument : FSharpFunc<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, FSharpAsync<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>>
    {
      public readonly string json;

      internal BuildDocument(string json)
      {
        this.json = json;
      }

      public override FSharpAsync<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>> Invoke(FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>> results)
      {
        SnmpDocumentStruct document = new SnmpDocumentStruct();
        // The input JSON is deserialized again here to give the tree to map. Only Groups is set on
        // the new document, so any other document fields take their defaults in the output.
        document.Groups = Api.mapGroups(results, JsonConvert.DeserializeObject<SnmpDocumentStruct>(this.json));
        string str = JsonConvert.SerializeObject(document);
        // The raw results are returned alongside the JSON so callers can use both.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>(new Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>(results, str));
      }
    }

    internal class FinishScan : FSharpFunc<Unit, FSharpAsync<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>>
    {
      public readonly string json;
      public readonly UdpClient udp;
      public readonly FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector;
      public readonly CancellationTokenSource listenCancel;

      internal FinishScan(string json, UdpClient udp, FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector, CancellationTokenSource listenCancel)
      {
        this.json = json;
        this.udp = udp;
        this.collector = collector;
        this.listenCancel = listenCancel;
      }

      public override FSharpAsync<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>> Invoke(Unit waited)
      {
        // Listening is cancelled and the socket closed before the final fetch. Results already
        // posted to the collector are still included, since it handles messages in order and the
        // fetch queues behind them.
        this.listenCancel.Cancel();
        this.udp.Close();
        FSharpAsync<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> fetch = this.collector.PostAndAsyncReply<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>>(new FetchFinalResults(), (FSharpOption<int>)null);
        BuildDocument build = new BuildDocument(this.json);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>(fetch, build);
      }
    }

    internal class AwaitResponses : FSharpFunc<Unit, FSharpAsync<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>>
    {
      public readonly string json;
      public readonly long waitfor;
      public readonly UdpClient udp;
      public readonly FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector;
      public readonly CancellationTokenSource listenCancel;
      public readonly FSharpList<Tuple<int, FSharpAsync<Unit>>> sendFunctions;

      internal AwaitResponses(string json, long waitfor, UdpClient udp, FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector, CancellationTokenSource listenCancel, FSharpList<Tuple<int, FSharpAsync<Unit>>> sendFunctions)
      {
        this.json = json;
        this.waitfor = waitfor;
        this.udp = udp;
        this.collector = collector;
        this.listenCancel = listenCancel;
        this.sendFunctions = sendFunctions;
      }

      public override FSharpAsync<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>> Invoke(Unit sent)
      {
        // The stopwatch starts here, after every first send has completed, so time spent sending
        // does not count against waitfor.
        FSharpAsync<Unit> wait = Api.resendLoop(this.collector, this.waitfor, Stopwatch.StartNew(), this.sendFunctions);
        FinishScan finish = new FinishScan(this.json, this.udp, this.collector, this.listenCancel);
        // FinishScan runs once the resend loop ends, whether because all requests were answered or
        // because time ran out.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<Unit, Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>(wait, finish);
      }
    }

    internal class StopListening : FSharpFunc<Unit, Unit>
    {
      public readonly UdpClient udp;
      public readonly CancellationTokenSource listenCancel;

      internal StopListening(UdpClient udp, CancellationTokenSource listenCancel)
      {
        this.udp = udp;
        this.listenCancel = listenCancel;
      }

      public override Unit Invoke(Unit unitVar)
      {
        // FinishScan has done the same on a scan that ran to its end; doing it again changes
        // nothing.
        this.listenCancel.Cancel();
        this.udp.Close();
        return null;
      }
    }

    [Serializable]
    internal class Scan : FSharpFunc<Unit, FSharpAsync<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>>
    {
      public readonly string json;
      public readonly long waitfor;

      internal Scan(string json, long waitfor)
      {
        this.json = json;
        this.waitfor = waitfor;
      }

      public override FSharpAsync<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>> Invoke(Unit unitVar)
      {
        // Port 0 lets the system choose a free local port. The requests go out from it and the
        // replies come back to it, so one socket serves both.
        IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
        UdpClient udpClient = new UdpClient(endpoint);
        // The mapper and collector are created per scan, so ids registered and results gathered in
        // one scan are not seen by another; only the id counter is shared.
        FSharpMailboxProcessor<mapperMsg> mapper = FSharpMailboxProcessor<mapperMsg>.Start(new MapperStart(), (FSharpOption<CancellationToken>)null);
        FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>> collector = FSharpMailboxProcessor<collectormsg<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>>.Start(new CollectorStart(), (FSharpOption<CancellationToken>)null);
        Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> subject = new Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>>();
        // The listener publishes to subject; the collector only hears what passes through
        // distinctKey, keyed on request id.
        Observable.Subject<Tuple<Tuple<Serializer.request, AsnType>, Data.t>> distinct = Observable.distinctKey<Tuple<Tuple<Serializer.request, AsnType>, Data.t>, int>(new RequestIdOf(), subject);
        FSharpFunc<Tuple<Tuple<Serializer.request, AsnType>, Data.t>, Unit> func = new PostToCollector(collector);
        // Subscribed before listening starts, so no published reply is missed.
        CommonExtensions.SubscribeToObservable<Tuple<Tuple<Serializer.request, AsnType>, Data.t>>(distinct, func);
        FSharpAsync<Unit> listen = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new Listen(endpoint, udpClient, mapper, subject));
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        // The listener runs on the thread pool alongside the sends below. Its token is the one
        // that FinishScan and StopListening cancel.
        FSharpAsync.Start(listen, FSharpOption<CancellationToken>.Some(cancellationTokenSource.Token));
        // Only items of enabled devices are sent. The others still appear in the output through
        // MapMonitor, without values.
        IEnumerable<Data.t> enabled = SeqModule.Filter<Data.t>(new EnabledOnly(), Data.flat(this.json));
        // Map is lazy: no id is taken and nothing is registered until ToList on the next line
        // enumerates it.
        IEnumerable<Tuple<int, FSharpAsync<Unit>>> prepared = SeqModule.Map<Data.t, Tuple<int, FSharpAsync<Unit>>>(new PrepareSend(udpClient, mapper), enabled);
        // Forcing the list once fixes each item's id; later rounds reuse these pairs instead of
        // running PrepareSend again.
        FSharpList<Tuple<int, FSharpAsync<Unit>>> sendFunctions = SeqModule.ToList<Tuple<int, FSharpAsync<Unit>>>(prepared);
        IEnumerable<FSharpAsync<Unit>> sends = SeqModule.Map<Tuple<int, FSharpAsync<Unit>>, FSharpAsync<Unit>>(new SendOfTuple(), sendFunctions);
        // The first sends run one at a time, in the order Data.flat yields the items.
        FSharpAsync<Unit> sendAll = Api.runAll(sends);
        AwaitResponses awaitResponses = new AwaitResponses(this.json, this.waitfor, udpClient, collector, cancellationTokenSource, sendFunctions);
        // Should a send throw (an address that IPAddress.Parse refuses), the listener is still
        // stopped and the socket closed before the exception leaves scan.
        FSharpAsync<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>> work = ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<Unit, Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>(sendAll, awaitResponses);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.TryFinally<Tuple<FSharpList<Tuple<Tuple<Serializer.request, AsnType>, Data.t, Evaluation.t>>, string>>(work, new StopListening(udpClient, cancellationTokenSource));
      }
    }

    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Counter
    {
      // Started once, on first use, and shared by every scan in the process.
      internal static readonly FSharpMailboxProcessor<FSharpAsyncReplyChannel<int>> counter = FSharpMailboxProcessor<FSharpAsyncReplyChannel<int>>.Start(new Api.Counter.CounterStart(), (FSharpOption<CancellationToken>)null);

      /// <summary>
      /// Public handle on the shared counter; each PostAndReply gets the next id, starting at 1.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Value)]
      public static FSharpMailboxProcessor<FSharpAsyncReplyChannel<int>> t
      {
        get
        {
          return counter;
        }
      }

      /// <summary>
      /// The last id handed out is n, carried through the recursion like the map in mapperLoop.
      /// </summary>
      internal static FSharpAsync<a> counterLoop<a>(FSharpMailboxProcessor<FSharpAsyncReplyChannel<int>> inbox, int n)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<a>(new Api.Counter.CounterNext<a>(inbox, n));
      }

      internal class CounterHandle<a> : FSharpFunc<FSharpAsyncReplyChannel<int>, FSharpAsync<a>>
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public readonly FSharpMailboxProcessor<FSharpAsyncReplyChannel<int>> inbox;
        public readonly int n;

        internal CounterHandle(FSharpMailboxProcessor<FSharpAsyncReplyChannel<int>> inbox, int n)
        {
          this.inbox = inbox;
          this.n = n;
        }

        public override FSharpAsync<a> Invoke(FSharpAsyncReplyChannel<int> reply)
        {
          // Replies with n + 1 and continues from it: from n = 0, the first request gets 1 and the
          // second gets 2.
          int num = this.n + 1;
          reply.Reply(num);
          return Api.Counter.counterLoop<a>(this.inbox, num);
        }
      }

      internal class CounterNext<a> : FSharpFunc<Unit, FSharpAsync<a>>
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public readonly FSharpMailboxProcessor<FSharpAsyncReplyChannel<int>> inbox;
        public readonly int n;

        internal CounterNext(FSharpMailboxProcessor<FSharpAsyncReplyChannel<int>> inbox, int n)
        {
          this.inbox = inbox;
          this.n = n;
        }

        public override FSharpAsync<a> Invoke(Unit unitVar)
        {
          // Waits without a timeout for the next id request.
          FSharpAsync<FSharpAsyncReplyChannel<int>> received = this.inbox.Receive((FSharpOption<int>)null);
          Api.Counter.CounterHandle<a> handle = new Api.Counter.CounterHandle<a>(this.inbox, this.n);
          return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<FSharpAsyncReplyChannel<int>, a>(received, handle);
        }
      }

      [Serializable]
      internal class CounterStart : FSharpFunc<FSharpMailboxProcessor<FSharpAsyncReplyChannel<int>>, FSharpAsync<Unit>>
      {
        internal CounterStart()
        {
        }

        public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<FSharpAsyncReplyChannel<int>> inbox)
        {
          // Starts at 0, so the first id handed out is 1.
          return Api.Counter.counterLoop<Unit>(inbox, 0);
        }
      }
    }
  }
}
