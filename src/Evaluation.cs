using System;
using System.Globalization;
using Microsoft.FSharp.Core;

namespace Snmp
{
  /// <summary>
  /// The comparison of an AlertIf rule: =, !=, &lt;, &lt;=, &gt; and &gt;=.
  /// </summary>
  public enum Op
  {
    Eq,
    Ne,
    Lt,
    Le,
    Gt,
    Ge
  }

  /// <summary>
  /// A value that a rule compares: a number, or any other text.
  /// </summary>
  public abstract class SnmpValue
  {
    internal SnmpValue()
    {
    }

    public static SnmpValue NewFloat(double item)
    {
      return new SnmpValue.Float(item);
    }

    public static SnmpValue NewString(string item)
    {
      return new SnmpValue.String(item);
    }

    public class Float : SnmpValue
    {
      public readonly double item;

      internal Float(double item)
      {
        this.item = item;
      }
    }

    public class String : SnmpValue
    {
      public readonly string item;

      internal String(string item)
      {
        this.item = item;
      }
    }
  }

  public static class Evaluation
  {
    /// <summary>
    /// Two-character operators come first, so "&lt;=" is not read as "&lt;" followed by "=".
    /// </summary>
    private static readonly Tuple<string, Op>[] operators = { new Tuple<string, Op>("!=", Op.Ne), new Tuple<string, Op>("<=", Op.Le), new Tuple<string, Op>(">=", Op.Ge), new Tuple<string, Op>("=", Op.Eq), new Tuple<string, Op>("<", Op.Lt), new Tuple<string, Op>(">", Op.Gt) };

    /// <summary>
    /// The result of testing one answer against its rule: whether it is in alert, or why it could
    /// not be tested.
    /// </summary>
    public abstract class t
    {
      internal t()
      {
      }

      public static t NewEvaluatedOK(Rule item1, bool item2)
      {
        return new t.EvaluatedOK(item1, item2);
      }

      public static t NewEvaluatedError(Rule item1, string item2)
      {
        return new t.EvaluatedError(item1, item2);
      }

      public class EvaluatedOK : t
      {
        public readonly Rule item1;
        public readonly bool item2;

        internal EvaluatedOK(Rule item1, bool item2)
        {
          this.item1 = item1;
          this.item2 = item2;
        }
      }

      public class EvaluatedError : t
      {
        public readonly Rule item1;
        public readonly string item2;

        internal EvaluatedError(Rule item1, string item2)
        {
          this.item1 = item1;
          this.item2 = item2;
        }
      }
    }

    /// <summary>
    /// Reads an AlertIf text: an operator and a value, with spaces allowed around both. A value
    /// that reads as a number is a Float, any other a String. Text with no operator or no value
    /// gives None.
    /// </summary>
    public static FSharpOption<Tuple<Op, SnmpValue>> parse(string alertIf)
    {
      string text = alertIf.Trim();
      foreach (Tuple<string, Op> op in operators)
      {
        if (text.StartsWith(op.Item1, StringComparison.Ordinal))
        {
          string value = text.Substring(op.Item1.Length).Trim();
          if (value.Length == 0)
            return null;
          double number;
          SnmpValue ruleValue = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? SnmpValue.NewFloat(number) : SnmpValue.NewString(value);
          return FSharpOption<Tuple<Op, SnmpValue>>.Some(new Tuple<Op, SnmpValue>(op.Item2, ruleValue));
        }
      }
      return null;
    }

    /// <summary>
    /// Whether "actual op ruleValue" holds. Numbers compare as numbers and text as ordinal text; a
    /// number never compares with text.
    /// </summary>
    public static bool test(Op op, SnmpValue ruleValue, SnmpValue actual)
    {
      int order;
      if (actual is SnmpValue.Float && ruleValue is SnmpValue.Float)
        order = ((SnmpValue.Float)actual).item.CompareTo(((SnmpValue.Float)ruleValue).item);
      else if (actual is SnmpValue.String && ruleValue is SnmpValue.String)
        order = string.CompareOrdinal(((SnmpValue.String)actual).item, ((SnmpValue.String)ruleValue).item);
      else
        return false;
      switch (op)
      {
        case Op.Eq:
          return order == 0;
        case Op.Ne:
          return order != 0;
        case Op.Lt:
          return order < 0;
        case Op.Le:
          return order <= 0;
        case Op.Gt:
          return order > 0;
        default:
          return order >= 0;
      }
    }
  }
}
