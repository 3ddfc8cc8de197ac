/*
 * Stores ThresholdConfig rows through one SqlSugar client, offering synchronous and asynchronous
 * forms of each operation. A config's Id keeps naming its current row: a versioned update copies
 * the stored active row out as a new inactive history row, then overwrites the original row with
 * the caller's values and the next Version, all in one transaction. Disabling flips the current
 * row inactive in place without a history copy. Adds, upserts and versioned updates raise
 * OnConfigChanged; disabling does not.
 */
using Data.SqlSugar;
using Plugin.Threshold.Model;
using SqlSugar;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.Threshold.Service
{
    public class ThresholdConfigService
    {
        /// <summary>
        /// Obtained once from Sugar and shared by every query and command of this instance.
        /// </summary>
        private readonly SqlSugarClient _client;
        /// <summary>
        /// Invoked synchronously with no arguments, so handlers must query for whatever changed.
        /// </summary>
        public event System.Action OnConfigChanged;

        public ThresholdConfigService(Sugar sugar)
        {
            _client = sugar.GetDb();
        }

        #region 查询方法

        /// <summary>
        /// 根据模块名称和属性名称获取当前生效的阈值配置
        /// </summary>
        public async Task<ThresholdConfig> GetActiveConfigAsync(string moduleName, string attributeName)
        {
            // If several active rows share the module and attribute, whichever the database
            // returns first is used; no match yields null.
            return await _client.Queryable<ThresholdConfig>()
                .Where(x => x.ModuleName == moduleName &&
                           x.Attribute == attributeName &&
                           x.IsActive)
                .FirstAsync();
        }

        /// <summary>
        /// 根据模块名称获取所有阈值配置
        /// </summary>
        public async Task<List<ThresholdConfig>> GetActiveConfigAsync(string moduleName)
        {
            // No IsActive filter here, so the list mixes current rows with their inactive history
            // copies.
            return await _client.Queryable<ThresholdConfig>().Where(x => x.ModuleName == moduleName).ToListAsync();
        }

        /// <summary>
        /// 根据id获取当前生效的阈值配置
        /// </summary>
        public async Task<ThresholdConfig> GetActiveConfigAsync(int configId)
        {
            // History copies get fresh Ids when inserted, so an Id lookup finds only a config's
            // current row, and null once it is disabled.
            return await _client.Queryable<ThresholdConfig>().Where(x => x.Id == configId && x.IsActive).FirstAsync();
        }

        /// <summary>
        /// 获取所有当前生效的阈值配置
        /// </summary>
        public async Task<List<ThresholdConfig>> GetAllActiveConfigsAsync()
        {
            // Sorted by module name only; rows within one module come in whatever order the
            // database returns.
            return await _client.Queryable<ThresholdConfig>()
                .Where(x => x.IsActive)
                .OrderBy(x => x.ModuleName)
                .ToListAsync();
        }

        /// <summary>
        /// 根据模块名称和属性名称获取当前生效的阈值配置
        /// </summary>
        public ThresholdConfig GetActiveConfig(string moduleName, string attributeName)
        {
            return _client.Queryable<ThresholdConfig>()
                .Where(x => x.ModuleName == moduleName &&
                           x.Attribute == attributeName &&
                           x.IsActive)
                .First();
        }

        /// <summary>
        /// 根据模块名称获取所有阈值配置
        /// </summary>
        public List<ThresholdConfig> GetActiveConfig(string moduleName)
        {
            // Like the async form, this returns history rows as well as active ones.
            return _client.Queryable<ThresholdConfig>().Where(x => x.ModuleName == moduleName).ToList();
        }

        /// <summary>
        /// 根据id获取当前生效的阈值配置
        /// </summary>
        public ThresholdConfig GetActiveConfig(int configId)
        {
            return _client.Queryable<ThresholdConfig>().Where(x => x.Id == configId && x.IsActive).First();
        }

        /// <summary>
        /// 获取所有当前生效的阈值配置
        /// </summary>
        public List<ThresholdConfig> GetAllActiveConfigs()
        {
            return _client.Queryable<ThresholdConfig>()
                .Where(x => x.IsActive)
                .OrderBy(x => x.ModuleName)
                .ToList();
        }
        #endregion

        #region 新增方法

        /// <summary>
        /// 添加新的阈值配置
        /// </summary>
        public async Task<bool> AddConfigAsync(ThresholdConfig config)
        {
            var added = await _client.Insertable(config).ExecuteCommandIdentityIntoEntityAsync();
            // Raised after the insert, so handlers that reload data see the new row.
            OnConfigChanged?.Invoke();
            return added;
        }

        /// <summary>
        /// 添加新的阈值配置
        /// </summary>
        public bool AddConfig(ThresholdConfig config)
        {
            var added = _client.Insertable(config).ExecuteCommandIdentityIntoEntity();
            OnConfigChanged?.Invoke();
            return added;
        }

        /// <summary>
        /// 添加或更新阈值配置（根据ID判断）
        /// </summary>
        public async Task<ThresholdConfig> AddOrUpdateConfigAsync(ThresholdConfig config)
        {
            // Storageable inserts or updates by primary key; this path skips Validate and writes
            // no history copy, so an existing row is overwritten in place.
            var stored = await _client.Storageable(config).ExecuteReturnEntityAsync();
            OnConfigChanged?.Invoke();
            return stored;
        }

        /// <summary>
        /// 添加或更新阈值配置（根据ID判断）
        /// </summary>
        public ThresholdConfig AddOrUpdateConfig(ThresholdConfig config)
        {
            var stored = _client.Storageable(config).ExecuteReturnEntity();
            OnConfigChanged?.Invoke();
            return stored;
        }

        #endregion

        #region 更新方法

        /// <summary>
        /// 更新阈值配置（创建新版本并禁用旧版本）
        /// </summary>
        public async Task UpdateConfigAsync(ThresholdConfig config)
        {
            // Validation runs before the transaction, so a rejected config throws without touching
            // the database.
            config.Validate();

            var result = await _client.UseTranAsync(async () =>
            {
                var oldData = await _client.Queryable<ThresholdConfig>()
                    .FirstAsync(x => x.Id == config.Id && x.IsActive);

                // A missing or already inactive Id throws inside the transaction, which rolls it
                // back and surfaces the exception through result.
                if (oldData == null)
                    throw new ArgumentException($"未找到ID为 {config.Id} 的有效配置");

                // Resetting Id lets the copy be inserted as a new row with its own identity while
                // it keeps the old limits, reason and Version.
                oldData.Id = 0;
                oldData.IsActive = false;
                await _client.Insertable(oldData).ExecuteCommandAsync();

                // Example: an active row at Version 3 leaves a Version 3 inactive copy, and the
                // row keeping config.Id becomes Version 4 with the new values.
                config.Version = oldData.Version + 1;
                // The whole row is written from config, so any column the caller left unset is
                // stored as it stands on the object.
                await _client.Updateable(config).ExecuteCommandAsync();
                // Raised inside the transaction, before the commit.
                OnConfigChanged?.Invoke();

            });
            // The transaction hands back its failure instead of throwing it.
            if (!result.IsSuccess)
                throw result.ErrorException;
        }

        /// <summary>
        /// 更新阈值配置（创建新版本并禁用旧版本）
        /// </summary>
        public void UpdateConfig(ThresholdConfig config)
        {
            // Synchronous twin of UpdateConfigAsync with the same validate, archive, overwrite and
            // version steps.
            config.Validate();

            var result = _client.UseTran(() =>
            {
                var oldData = _client.Queryable<ThresholdConfig>()
                    .First(x => x.Id == config.Id && x.IsActive);

                if (oldData == null)
                    throw new ArgumentException($"未找到ID为 {config.Id} 的有效配置");

                oldData.Id = 0;
                oldData.IsActive = false;
                _client.Insertable(oldData).ExecuteCommand();

                config.Version = oldData.Version + 1;
                _client.Updateable(config).ExecuteCommand();
                OnConfigChanged?.Invoke();

            });
            if (!result.IsSuccess)
                throw result.ErrorException;
        }

        #endregion

        #region 禁用方法

        /// <summary>
        /// 禁用阈值配置
        /// </summary>
        public async Task<bool> DisableConfigAsync(ThresholdConfig config)
        {
            // No transaction and no history copy: the current row itself is marked inactive,
            // keeping its Id, limits and Version.
            var existingConfig = await _client.Queryable<ThresholdConfig>()
                .FirstAsync(x => x.Id == config.Id && x.IsActive);

            if (existingConfig == null)
                throw new ArgumentException($"未找到ID为 {config.Id} 的有效配置");

            existingConfig.IsActive = false;
            // Only the reason and operator are taken from the argument; its limits are ignored.
            existingConfig.ChangeReason = config.ChangeReason;
            existingConfig.Operator = config.Operator;

            // True when at least one row was updated.
            return await _client.Updateable(existingConfig).ExecuteCommandAsync() > 0;
        }

        /// <summary>
        /// 禁用阈值配置
        /// </summary>
        public bool DisableConfig(ThresholdConfig config)
        {

            var existingConfig = _client.Queryable<ThresholdConfig>()
                .First(x => x.Id == config.Id && x.IsActive);

            if (existingConfig == null)
                throw new ArgumentException($"未找到ID为 {config.Id} 的有效配置");

            existingConfig.IsActive = false;
            existingConfig.ChangeReason = config.ChangeReason;
            existingConfig.Operator = config.Operator;

            return _client.Updateable(existingConfig).ExecuteCommand() > 0;


        }

        #endregion
    }
}
