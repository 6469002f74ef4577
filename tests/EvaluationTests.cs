/*
 * Unit tests for AlertIf parsing and for comparing an answer with a rule value, covering each
 * operator, invariant number parsing, rejected texts and text-versus-number comparisons.
 */
using System;
using Microsoft.FSharp.Core;
using Xunit;

namespace Snmp.Tests
{
  public class EvaluationTests
  {
    [Theory]
    [InlineData("= 5", Op.Eq)]
    [InlineData("!=5", Op.Ne)]
    [InlineData("  < 5  ", Op.Lt)]
    [InlineData("<= 5", Op.Le)]
    [InlineData(">5", Op.Gt)]
    [InlineData(">= 5", Op.Ge)]
    public void ParseReadsEachOperatorBeforeItsValue(string alertIf, Op op)
    {
      FSharpOption<Tuple<Op, SnmpValue>> parsed = Evaluation.parse(alertIf);

      Assert.Equal(op, parsed.Value.Item1);
      Assert.Equal(5.0, Assert.IsType<SnmpValue.Float>(parsed.Value.Item2).item);
    }

    [Fact]
    public void ParseReadsNumbersInvariantlyAndAnyOtherValueAsText()
    {
      // NumberStyles.Float allows an exponent, so 1.5005e3 reads as 1500.5; it allows no thousands
      // separator and the invariant culture's decimal point is a dot, so "1,5" stays text.
      Assert.Equal(1500.5, Assert.IsType<SnmpValue.Float>(Evaluation.parse("> 1.5005e3").Value.Item2).item);
      Assert.Equal("1,5", Assert.IsType<SnmpValue.String>(Evaluation.parse("= 1,5").Value.Item2).item);
      // Spaces around the value are trimmed, but the one inside it stays.
      Assert.Equal("link down", Assert.IsType<SnmpValue.String>(Evaluation.parse("!=  link down ").Value.Item2).item);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("often")]
    [InlineData("5")]
    [InlineData(">=")]
    [InlineData("!=   ")]
    public void ParseGivesNoneForTextWithoutOperatorOrValue(string alertIf)
    {
      Assert.Null(Evaluation.parse(alertIf));
    }

    /// <summary>
    /// The data rows list actual before the rule value, while test takes the rule value first; Lt,
    /// 3, 4 checks 3 &lt; 4.
    /// </summary>
    [Theory]
    [InlineData(Op.Eq, 3, 3, true)]
    [InlineData(Op.Eq, 3, 4, false)]
    [InlineData(Op.Ne, 3, 4, true)]
    [InlineData(Op.Lt, 3, 4, true)]
    [InlineData(Op.Lt, 4, 4, false)]
    [InlineData(Op.Le, 4, 4, true)]
    [InlineData(Op.Gt, 5, 4, true)]
    [InlineData(Op.Gt, 4, 4, false)]
    [InlineData(Op.Ge, 4, 4, true)]
    [InlineData(Op.Ge, 3, 4, false)]
    public void TestComparesActualAgainstTheRuleValueAsNumbers(Op op, double actual, double ruleValue, bool holds)
    {
      Assert.Equal(holds, Evaluation.test(op, SnmpValue.NewFloat(ruleValue), SnmpValue.NewFloat(actual)));
    }

    [Fact]
    public void TestComparesTextOrdinallyAndNeverTextWithNumbers()
    {
      Assert.True(Evaluation.test(Op.Eq, SnmpValue.NewString("up"), SnmpValue.NewString("up")));
      Assert.False(Evaluation.test(Op.Eq, SnmpValue.NewString("Up"), SnmpValue.NewString("up")));
      // Ordinal order compares character codes: "B" is 66 and "a" is 97, so "B" < "a" holds,
      // though a culture-aware order would put "a" first.
      Assert.True(Evaluation.test(Op.Lt, SnmpValue.NewString("a"), SnmpValue.NewString("B")));
      Assert.False(Evaluation.test(Op.Ne, SnmpValue.NewString("5"), SnmpValue.NewFloat(5)));
      Assert.False(Evaluation.test(Op.Ne, SnmpValue.NewFloat(5), SnmpValue.NewString("5")));
    }
  }
}
