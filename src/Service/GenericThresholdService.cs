/*
 * Turns the properties of T marked with ThresholdAttribute into threshold config rows and manages
 * them through ThresholdConfigService. Creating writes one row per marked property, seeded from
 * the attribute's limits and description. Reading narrows a module's rows to active ones with the
 * given config name whose Attribute is a marked property of T. Changing one property's limits
 * first reads that active row to get its Id, then hands a new row with that Id to the versioned
 * update.
 */
using Plugin.Threshold.Model;
using System.Reflection;

namespace Plugin.Threshold.Service
{
    public class GenericThresholdService
    {
        private readonly ThresholdConfigService _thresholdConfigService;

        public GenericThresholdService(ThresholdConfigService thresholdConfigService)
        {
            _thresholdConfigService = thresholdConfigService;
        }

        /// <summary>
        /// Rows are inserted one at a time with no enclosing transaction, so an exception partway
        /// leaves the earlier rows stored; a T with no marked properties inserts nothing and
        /// returns an empty list.
        /// </summary>
        public async Task<List<ThresholdConfig>> CreateThresholdConfigsAsync<T>(string moduleName, string configName, string @operator, string changeReason)
        {
            var configs = new List<ThresholdConfig>();
            var properties = typeof(T).GetProperties().Where(p => p.GetCustomAttribute<ThresholdAttribute>() != null);

            foreach (var property in properties)
            {
                var thresholdAttr = property.GetCustomAttribute<ThresholdAttribute>();
                var config = new ThresholdConfig
                {
                    Name = configName,
                    ModuleName = moduleName,
                    Attribute = property.Name,
                    AttributeDescription = thresholdAttr?.Description,
                    Operator = @operator,
                    ChangeReason = changeReason,
                    UpperLimit = thresholdAttr?.UpperLimit ?? 100,
                    LowerLimit = thresholdAttr?.LowerLimit ?? 0
                };

                // The identity insert writes the new Id back into config, so the returned list
                // carries database Ids usable for later updates.
                await _thresholdConfigService.AddConfigAsync(config);
                configs.Add(config);
            }

            return configs;
        }

        /// <summary>
        /// Each config gets its own versioned update and transaction; one without an active row
        /// throws and stops the loop, leaving the earlier ones applied.
        /// </summary>
        public async Task UpdateThresholdConfigsAsync<T>(List<ThresholdConfig> configs)
        {
            foreach (var config in configs)
            {
                await _thresholdConfigService.UpdateConfigAsync(config);
            }
        }

        public async Task<List<ThresholdConfig>> GetThresholdConfigsAsync<T>(string moduleName, string configName)
        {
            var properties = typeof(T).GetProperties()
                .Where(p => p.GetCustomAttribute<ThresholdAttribute>() != null)
                .Select(p => p.Name);

            // GetActiveConfigAsync(moduleName) returns history rows too, so only active ones are kept.
            var configs = await _thresholdConfigService.GetActiveConfigAsync(moduleName);
            // properties is a deferred query, so Contains re-reads the attributes of T for each
            // row it compares.
            return configs.Where(x => x.IsActive && x.Name == configName && properties.Contains(x.Attribute)).ToList();
        }

        public async Task UpdateThresholdLimitsAsync<T>(string propertyName, decimal upperLimit, decimal lowerLimit, string moduleName, string configName, string @operator, string changeReason)
        {
            var property = typeof(T).GetProperty(propertyName);
            if (property == null || property.GetCustomAttribute<ThresholdAttribute>() == null)
            {
                throw new ArgumentException($"Property {propertyName} does not exist or is not marked with ThresholdAttribute.");
            }

            // Equal limits pass, giving a range of a single value.
            if (lowerLimit > upperLimit)
            {
                throw new ArgumentException("Lower limit cannot be greater than upper limit.");
            }

            // The Id of the active row of that config name; with none it stays 0 and the versioning
            // update reports it as not found.
            var activeConfig = (await GetThresholdConfigsAsync<T>(moduleName, configName))
                .FirstOrDefault(x => x.Attribute == propertyName);
            // The description is read from the attribute again, not copied from the active row.
            var config = new ThresholdConfig
            {
                Id = activeConfig?.Id ?? 0,
                Name = configName,
                ModuleName = moduleName,
                Attribute = propertyName,
                AttributeDescription = property.GetCustomAttribute<ThresholdAttribute>()?.Description,
                UpperLimit = upperLimit,
                LowerLimit = lowerLimit,
                Operator = @operator,
                ChangeReason = changeReason
            };

            await _thresholdConfigService.UpdateConfigAsync(config);
        }
    }
}
