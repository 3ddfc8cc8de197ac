/*
 * Each test starts an in-memory database through ThresholdModule, drives ThresholdConfigService
 * directly or through GenericThresholdService, and then reads the stored rows straight from the
 * client ordered by Id. History rows are inserted with new Ids, so they follow the live rows they
 * came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Data.SqlSugar;
using Plugin.Threshold;
using Plugin.Threshold.Model;
using Plugin.Threshold.Service;
using Xunit;

/// <summary>
/// The services over one Sugar whose tables the module made.
/// </summary>
public class ServiceTests
{
    private readonly Sugar _sugar = new Sugar();
    private readonly ThresholdConfigService _service;
    private readonly GenericThresholdService _generic;

    public ServiceTests()
    {
        // Initialize is what makes the tables; the in-memory client throws on any Queryable of a
        // table that was never made.
        new ThresholdModule().Initialize(_sugar);
        _service = new ThresholdConfigService(_sugar);
        _generic = new GenericThresholdService(_service);
    }

    private List<ThresholdConfig> Rows() => _sugar.GetDb().Queryable<ThresholdConfig>().OrderBy(x => x.Id).ToList();

    private async Task<int> AddRow()
    {
        var config = new ThresholdConfig { ModuleName = "示例", Name = "主配置", Attribute = "Temperature", LowerLimit = 0, UpperLimit = 80 };
        // Relies on the service putting the new identity into config.
        await _service.AddConfigAsync(config);
        return config.Id;
    }

    private static ThresholdConfig Update(int id, decimal lower, decimal upper) =>
        new ThresholdConfig { Id = id, ModuleName = "示例", Name = "主配置", Attribute = "Temperature", LowerLimit = lower, UpperLimit = upper };

    [Fact]
    public async Task UpdateKeepsTheIdLiveAndTheOldLimitsAsHistory()
    {
        var id = await AddRow();

        await _service.UpdateConfigAsync(Update(id, 10, 90));

        var rows = Rows();
        // The live row keeps its Id and carries version 2 with the new limits, while the old 0 to
        // 80 limits survive as an inactive version-1 row.
        Assert.Equal((id, true, 2, 10m, 90m), (rows[0].Id, rows[0].IsActive, rows[0].Version, rows[0].LowerLimit, rows[0].UpperLimit));
        Assert.Equal((false, 1, 0m, 80m), (rows[1].IsActive, rows[1].Version, rows[1].LowerLimit, rows[1].UpperLimit));
    }

    [Fact]
    public async Task UpdateOfAMissingOrInvalidConfigThrowsAndWritesNothing()
    {
        var id = await AddRow();

        // Id + 1 matches no row, and both the async and the sync update refuse it.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.UpdateConfigAsync(Update(id + 1, 10, 90)));
        Assert.Throws<ArgumentException>(() => _service.UpdateConfig(Update(id + 1, 10, 90)));
        // Lower 90 above upper 10 fails validation; the single unchanged row shows that none of
        // the three calls wrote anything.
        Assert.Throws<ArgumentException>(() => _service.UpdateConfig(Update(id, 90, 10)));

        var row = Assert.Single(Rows());
        Assert.Equal((1, 80m), (row.Version, row.UpperLimit));
    }

    [Fact]
    public async Task DisableDeactivatesInPlaceOnce()
    {
        var id = await AddRow();

        // Disabling changes the row itself rather than adding a version, and stores the operator
        // and reason on it.
        Assert.True(await _service.DisableConfigAsync(new ThresholdConfig { Id = id, Operator = "李四", ChangeReason = "停用" }));

        var row = Assert.Single(Rows());
        Assert.Equal((false, "李四", "停用"), (row.IsActive, row.Operator, row.ChangeReason));
        // A second disable of the now inactive row is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.DisableConfigAsync(new ThresholdConfig { Id = id }));
    }

    [Fact]
    public async Task AddOrUpdateInsertsThenUpdates()
    {
        // Id 0 matches no row, so this inserts and hands back the entity with its new Id; the sync
        // call then finds that Id and updates in place.
        var config = await _service.AddOrUpdateConfigAsync(Update(0, 0, 80));
        config.UpperLimit = 70;
        _service.AddOrUpdateConfig(config);

        var row = Assert.Single(Rows());
        Assert.Equal((config.Id, 70m), (row.Id, row.UpperLimit));
    }

    [Fact]
    public async Task ValidationPassesOnTheBoundsAndFailsOutside()
    {
        await AddRow();
        var validation = new ThresholdValidationService(_service, _sugar);

        // Both bounds are inclusive: 0 and 80 pass, 80.01 does not, and the message names the
        // range.
        Assert.True((await validation.ValidateValueAsync("示例", "Temperature", 0)).IsValid);
        Assert.True((await validation.ValidateValueAsync("示例", "Temperature", 80)).IsValid);
        var outside = await validation.ValidateValueAsync("示例", "Temperature", 80.01m);
        Assert.False(outside.IsValid);
        Assert.Contains("[0, 80]", outside.Message);
        var missing = await validation.ValidateValueAsync("示例", "Pressure", 1000);
        // A value with no config counts as valid, with a message saying so.
        Assert.Equal((true, "未找到阈值配置"), (missing.IsValid, missing.Message));
    }

    [Fact]
    public async Task CreateMakesOneRowPerMarkedProperty()
    {
        // Sample has two marked properties, so two rows; Serial gets none.
        var created = await _generic.CreateThresholdConfigsAsync<Sample>("示例", "主配置", "张三", "新增");

        Assert.Equal(Rows().Select(x => x.Id), created.Select(x => x.Id));
        Assert.Equal(new[] { ("Temperature", "温度", -20m, 80m), ("Pressure", "压力", 0.2m, 1.5m) },
            Rows().Select(x => (x.Attribute, x.AttributeDescription, x.LowerLimit, x.UpperLimit)));
    }

    [Fact]
    public async Task GetReturnsTheLiveRowsOfThatConfigName()
    {
        await _generic.CreateThresholdConfigsAsync<Sample>("示例", "主配置", "张三", "新增");
        await _generic.CreateThresholdConfigsAsync<Sample>("示例", "备用配置", "张三", "新增");
        // The two config names give Temperature Ids 1 and 3 and Pressure Ids 2 and 4; each update
        // keeps its Temperature Id live and adds history rows 5 and 6.
        await _generic.UpdateThresholdLimitsAsync<Sample>("Temperature", 70, -10, "示例", "主配置", "张三", "调整");
        await _generic.UpdateThresholdLimitsAsync<Sample>("Temperature", 60, -10, "示例", "备用配置", "张三", "调整");

        var configs = await _generic.GetThresholdConfigsAsync<Sample>("示例", "主配置");

        // Only 主配置's live rows come back: Id 1 with its new upper limit 70 and Id 2 untouched at
        // 1.5.
        Assert.Equal(new[] { (1, 70m), (2, 1.5m) }, configs.Select(x => (x.Id, x.UpperLimit)));
    }

    [Fact]
    public async Task UpdateLimitsVersionsTheRowAndRefusesBadInput()
    {
        await _generic.CreateThresholdConfigsAsync<Sample>("示例", "主配置", "张三", "新增");

        // Upper comes before lower in the arguments, so Pressure becomes 0.5 to 2 on Id 2 at
        // version 2, with its old limits as history Id 3.
        await _generic.UpdateThresholdLimitsAsync<Sample>("Pressure", 2, 0.5m, "示例", "主配置", "张三", "调整");
        // A missing property, the unmarked Serial, and lower 2 above upper 1 are each refused.
        await Assert.ThrowsAsync<ArgumentException>(() => _generic.UpdateThresholdLimitsAsync<Sample>("Missing", 2, 1, "示例", "主配置", "", ""));
        await Assert.ThrowsAsync<ArgumentException>(() => _generic.UpdateThresholdLimitsAsync<Sample>("Serial", 2, 1, "示例", "主配置", "", ""));
        await Assert.ThrowsAsync<ArgumentException>(() => _generic.UpdateThresholdLimitsAsync<Sample>("Pressure", 1, 2, "示例", "主配置", "", ""));

        var rows = Rows();
        // Three rows means none of the refused calls wrote anything.
        Assert.Equal(3, rows.Count);
        Assert.Equal((2, 0.5m, 2m), (rows[1].Version, rows[1].LowerLimit, rows[1].UpperLimit));
        Assert.Equal((false, 0.2m, 1.5m), (rows[2].IsActive, rows[2].LowerLimit, rows[2].UpperLimit));
    }

    [Fact]
    public async Task UpdateConfigsWritesEachAsANewVersion()
    {
        var configs = await _generic.CreateThresholdConfigsAsync<Sample>("示例", "主配置", "张三", "新增");
        // Changed only on the returned objects; nothing is stored until the update below.
        configs.ForEach(x => x.UpperLimit = 100);

        await _generic.UpdateThresholdConfigsAsync<Sample>(configs);

        Assert.Equal(new[] { (2, 100m), (2, 100m) }, _service.GetAllActiveConfigs().Select(x => (x.Version, x.UpperLimit)));
        // Two live version-2 rows plus two history rows.
        Assert.Equal(4, Rows().Count);
    }
}
