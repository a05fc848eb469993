// Stands in for MathEvaluator, the open-source expression evaluator the app library carried inside it.
// Only the members the app library uses, plus Evaluate to run an expression; NCalc does the evaluating.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using NCalc;

namespace Keysight.MobileX.AppLibrary.OpenSource
{
    public abstract class MathEvaluator
    {
        static readonly Regex validName = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");
        // "name = expression", where "=" is not part of "==", "<=", ">=" or "!=".
        static readonly Regex assignment = new Regex(@"^\s*([^=!<>\s]+)\s*=(?!=)(.*)$", RegexOptions.Singleline);

        /// <summary>Set when the value last read or computed is a boolean.</summary>
        protected bool ResultIsBool { get; set; }

        public abstract double GetVariable(string name);

        public abstract MathEvaluator SetVariable(string name, double? value);

        protected void ValidateName(string name)
        {
            if (name == null || !validName.IsMatch(name))
            {
                throw new ArgumentException("Invalid variable name: " + name, nameof(name));
            }
        }

        /// <summary>
        /// Evaluates an expression whose names are read through GetVariable; for "name = expression"
        /// the result is also written through SetVariable. A boolean result gives 1 or 0.
        /// </summary>
        public double? Evaluate(string expression)
        {
            ResultIsBool = false;
            Match m = assignment.Match(expression);
            var e = new Expression(m.Success ? m.Groups[2].Value : expression);
            e.EvaluateParameter += (name, args) => args.Result = GetVariable(name);
            object r = e.Evaluate();
            double? result;
            if (r is bool)
            {
                ResultIsBool = true;
                result = (bool)r ? 1 : 0;
            }
            else
            {
                result = r == null ? (double?)null : Convert.ToDouble(r, CultureInfo.InvariantCulture);
            }
            if (m.Success)
            {
                SetVariable(m.Groups[1].Value, result);
            }
            return result;
        }
    }
}
