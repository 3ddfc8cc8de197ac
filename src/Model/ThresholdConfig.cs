using SqlSugar;
using System;

namespace Plugin.Threshold.Model
{
    /// <summary>
    /// One stored threshold row. The live row keeps its Id across updates; each update leaves an
    /// inactive copy of the old limits behind.
    /// </summary>
    public class ThresholdConfig
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Id { get; set; }

        public string ModuleName { get; set; }

        public string Name { get; set; }

        public string Attribute { get; set; }

        public string AttributeDescription { get; set; }

        public decimal LowerLimit { get; set; }

        public decimal UpperLimit { get; set; }

        public int Version { get; set; } = 1;

        public bool IsActive { get; set; } = true;

        public string Operator { get; set; }

        public string ChangeReason { get; set; }

        public DateTime UpdateTime { get; set; } = DateTime.Now;

        public void Validate()
        {
            if (LowerLimit > UpperLimit)
            {
                throw new ArgumentException("Lower limit cannot be greater than upper limit.");
            }
        }
    }
}
