/*
 * Checks how ArgMapMathEvaluator reads variables from an ArgMap and writes assignments back into
 * the same map.
 */
using System;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary;
using Xunit;

namespace Tests.AppLibrary
{
    public class ArgMapMathEvaluatorTests
    {
        [Fact]
        public void Evaluate_ReadsValuesFromMap()
        {
            var values = new ArgMap { { "a", 2 }, { "b", "3.5" } };

            // The string "3.5" is read as a number: 2 * 3.5 + 1 = 8.
            Assert.Equal(8.0, new ArgMapMathEvaluator(values).Evaluate("a * b + 1"));
        }

        [Fact]
        public void Evaluate_TrueFalseStringsAreBooleans_AndBooleanResultIsStoredAsBool()
        {
            var values = new ArgMap { { "on", "TRUE" }, { "off", "false" }, { "a", 2 } };
            var eval = new ArgMapMathEvaluator(values);

            // Case is ignored: TRUE counts as 1 and false as 0, so the product is 0.
            Assert.Equal(0.0, eval.Evaluate("on * off"));
            eval.Evaluate("copy = on");
            eval.Evaluate("big = a > 1");

            // A boolean value is stored as bool, not as 1.0.
            Assert.Equal(true, values["copy"]);
            Assert.Equal(true, values["big"]);
        }

        [Fact]
        public void Evaluate_AssignmentWritesNumberBack_NullRemovesName()
        {
            var values = new ArgMap { { "a", 2 }, { "b", 3 } };
            var eval = new ArgMapMathEvaluator(values);

            eval.Evaluate("sum = a + b");
            // A number is stored as double even when both inputs are int.
            Assert.Equal(5.0, values["sum"]);

            eval.SetVariable("sum", null);
            Assert.False(values.ContainsKey("sum"));
        }

        [Fact]
        public void Evaluate_AssignmentToInvalidName_Throws()
        {
            var values = new ArgMap { { "a", 2 } };

            Assert.Throws<ArgumentException>(() => new ArgMapMathEvaluator(values).Evaluate("1a = a"));
            // The failed assignment leaves the map holding only "a".
            Assert.Single(values);
        }
    }
}
