/*
 * Property attribute that declares a threshold range and description; the limits default to 0 and
 * 100, and a lower limit above the upper one is rejected when the attribute is constructed.
 */
using SqlSugar;
using System;

namespace Plugin.Threshold.Model
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ThresholdAttribute : Attribute
    {
        public string Description { get; set; }

        public decimal UpperLimit { get; set; } = 100;

        public decimal LowerLimit { get; set; } = 0;

        /// <summary>
        /// Limits arrive as double because decimal cannot be an attribute argument type, and are
        /// cast to decimal only after the range check.
        /// </summary>
        public ThresholdAttribute(string description = null, double upperLimit = 100, double lowerLimit = 0)
        {
            this.Description = description;
            if (lowerLimit > upperLimit)
            {
                throw new ArgumentException("Lower limit cannot be greater than upper limit.");
            }
            this.UpperLimit = (decimal)upperLimit;
            this.LowerLimit = (decimal)lowerLimit;
        }
    }
}
