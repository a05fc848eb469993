using System;
using System.Collections.Generic;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary.OpenSource;

namespace Keysight.MobileX.AppLibrary
{
    /// <summary>
    /// Used to vartiables from an ArgMap to a MathEvaluator library
    /// </summary>
    public class ArgMapMathEvaluator : MathEvaluator
    {
        /// <summary>
        /// The values used in evaluations
        /// </summary>
        public ArgMap Values { get; set; }

        /// <summary>
        /// Construct a new ArgMapMathEvaluator having the values passed
        /// </summary>
        /// <param name="values"></param>
        public ArgMapMathEvaluator(ArgMap values)
        {
            Values = values;
        }

        /// <summary>
        /// Gets the value of a variable name from Values
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public override double GetVariable(string name)
        {
            // Bools and "true"/"false" strings (any case) give 1 or 0 and mark the result as
            // boolean, so SetVariable writes it back as a bool.
            var val = Values.GetValue(name);
            if (val is bool)
            {
                ResultIsBool = true;
                return (bool)val ? 1 : 0;
            }
            if (val is string)
            {
                string lower = (val as string).ToLowerInvariant();
                if ("false".Equals(lower))
                {
                    ResultIsBool = true;
                    return 0;
                }
                if ("true".Equals(lower))
                {
                    ResultIsBool = true;
                    return 1;
                }
            }
            ResultIsBool = false;
            return Values.GetFloat64(name);
        }

        /// <summary>
        /// Sets the value for the specified name in Values
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public override MathEvaluator SetVariable(string name, double? value)
        {
            ValidateName(name);
            if (!value.HasValue)
            {
                // A null value removes the name rather than storing null.
                Values.Remove(name);
            } else if (ResultIsBool)
            {
                // Any nonzero value is stored as true.
                Values[name] = value != 0;
            } else
            {
                Values[name] = value;
            }
            return this;
        }
    }
}
