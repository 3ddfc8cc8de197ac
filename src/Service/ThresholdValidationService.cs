/*
 * Checks a value against the active threshold row for a module and attribute and returns a pass
 * flag, a message and the row that was used.
 */
using Plugin.Threshold.Model;
using System.Threading.Tasks;

namespace Plugin.Threshold.Service
{
    public class ThresholdValidationService
    {
        private readonly ThresholdConfigService _configService;
        private readonly Data.SqlSugar.Sugar _sugar;

        public ThresholdValidationService(ThresholdConfigService configService, Data.SqlSugar.Sugar sugar)
        {
            _configService = configService;
            _sugar = sugar;
        }

        public async Task<ThresholdValidationResult> ValidateValueAsync(string moduleName, string attributeName, decimal value)
        {
            // Queries through a client taken from Sugar on each call, with the same filter as
            // GetActiveConfigAsync(moduleName, attributeName).
            var config = await _sugar.GetDb().Queryable<ThresholdConfig>()
                .Where(x => x.ModuleName == moduleName &&
                           x.Attribute == attributeName &&
                           x.IsActive)
                .FirstAsync();

            // A missing threshold never rejects: the value counts as valid and Config stays null.
            if (config == null)
            {
                return new ThresholdValidationResult
                {
                    IsValid = true,
                    Message = "未找到阈值配置"
                };
            }

            // Both limits are inclusive: with limits 0 and 100, the value 100 passes and 100.01
            // fails.
            var isValid = value >= config.LowerLimit && value <= config.UpperLimit;
            return new ThresholdValidationResult
            {
                IsValid = isValid,
                Message = isValid ? "验证通过" : $"值 {value} 超出阈值范围 [{config.LowerLimit}, {config.UpperLimit}]",
                Config = config
            };
        }
    }

    public class ThresholdValidationResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
        public ThresholdConfig Config { get; set; }
    }
}
