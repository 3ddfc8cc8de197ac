/*
 * Drives the threshold plug-in the way a host does: the test class acts as the settings view,
 * registers the module's page to reach its grid, and opens the edit dialog directly, finding each
 * input by the label placed before it. Every test runs on a fresh Sugar, because xUnit builds a
 * new instance of the class per test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Data.SqlSugar;
using ModuleContracts;
using Plugin.Threshold;
using Plugin.Threshold.Model;
using Plugin.Threshold.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Sample
{
    /// <summary>
    /// The arguments are description, upper limit, then lower limit, as the dialog test's 压力 row of
    /// 0.2 to 1.5 shows.
    /// </summary>
    [Threshold("温度", 80, -20)]
    public decimal Temperature { get; set; }

    [Threshold("压力", 1.5, 0.2)]
    public decimal Pressure { get; set; }

    /// <summary>
    /// Unmarked, so the dialog leaves it out of 属性名.
    /// </summary>
    public decimal Serial { get; set; }
}

/// <summary>
/// The module, its page and the page's dialog, over one Sugar as the host joins them. No test
/// reaches a MessageBox or ShowDialog.
/// </summary>
public class PageTests : ISettingsView
{
    private readonly Dictionary<string, Control> _nodes = new Dictionary<string, Control>();
    private readonly Sugar _sugar = new Sugar();
    private readonly ThresholdModule _module = new ThresholdModule();
    private readonly ThresholdConfigService _service;

    public PageTests()
    {
        _module.Initialize(_sugar);
        // Built over the same Sugar as the module, so rows written here are the rows the page and
        // dialog read.
        _service = new ThresholdConfigService(_sugar);
    }

    void ISettingsView.AddNode(string name, Control page) => _nodes[name] = page;

    private DataGridView Grid()
    {
        // Registers the page on each call; tests that need rows write them before calling this.
        _module.RegisterSettings(this);
        return _nodes["阈值配置"].Controls.OfType<DataGridView>().Single();
    }

    private static Control Field(Form form, string label)
    {
        var panel = form.Controls.OfType<TableLayoutPanel>().Single();
        // Labels and fields were added in pairs, so the field is the control right after its
        // label.
        var index = panel.Controls.Cast<Control>().ToList().FindIndex(c => c is Label && c.Text == label);
        return panel.Controls[index + 1];
    }

    private int AddRow(decimal upper = 80)
    {
        var config = new ThresholdConfig { ModuleName = "示例", Name = "主配置", Attribute = "Temperature", LowerLimit = -20, UpperLimit = upper };
        // The sync add writes the new identity back into config, which is how the Id is returned.
        _service.AddConfig(config);
        return config.Id;
    }

    [Fact]
    public void ModuleStartsWithItsPageExposedAndLoaded()
    {
        var grid = Grid();

        Assert.IsType<ThresholdConfigForm>(_nodes["阈值配置"]);
        Assert.Same(_nodes["阈值配置"], ModuleExposed.Objects[nameof(ThresholdConfigForm)]);
        Assert.Empty(grid.Rows);
    }

    [Fact]
    public void PageListsActiveRowsOnly()
    {
        var kept = AddRow();
        // The second row is disabled at once, so only the first should be listed.
        _service.DisableConfig(new ThresholdConfig { Id = AddRow(), Operator = "a" });

        var grid = Grid();

        Assert.Equal(kept, Assert.Single(grid.Rows.Cast<DataGridViewRow>()).Cells["Id"].Value);
    }

    [Fact]
    public void AddDialogFillsFromTheMarkedPropertyAndStoresTheRow()
    {
        using var form = new ThresholdConfigEditForm(_service, 0);
        form.AddModules(new Dictionary<Type, string> { { typeof(Sample), "示例" } });
        form.Show();

        ((ComboBox)Field(form, "模块名称")).SelectedItem = "示例";
        var attribute = (ComboBox)Field(form, "属性名");
        // Choosing 示例 fired SelectedIndexChanged, which listed only the marked properties, leaving
        // out Serial.
        Assert.Equal(new[] { "Temperature", "Pressure" }, attribute.Items.Cast<string>());
        // Choosing Pressure prefills the description and both limits from its attribute.
        attribute.SelectedItem = "Pressure";
        Assert.Equal("压力", Field(form, "属性描述").Text);
        Assert.Equal(0.2m, ((NumericUpDown)Field(form, "下限")).Value);
        Assert.Equal(1.5m, ((NumericUpDown)Field(form, "上限")).Value);
        Field(form, "配置名称").Text = "主配置";
        Field(form, "操作人").Text = "张三";
        Field(form, "变更原因").Text = "新增";
        ((Button)form.AcceptButton).PerformClick();

        // OK here means the add went through without an error box.
        Assert.Equal(DialogResult.OK, form.DialogResult);
        var row = Assert.Single(_service.GetAllActiveConfigs());
        Assert.Equal(("示例", "主配置", "Pressure", "压力", 0.2m, 1.5m, "张三", "新增"),
            (row.ModuleName, row.Name, row.Attribute, row.AttributeDescription, row.LowerLimit, row.UpperLimit, row.Operator, row.ChangeReason));
    }

    [Fact]
    public void EditDialogShowsTheRowAndSavesANewVersion()
    {
        var id = AddRow();
        using var form = new ThresholdConfigEditForm(_service, id);
        // An empty but non-null dictionary puts the dialog in writing mode without offering any
        // module.
        form.AddModules(new Dictionary<Type, string>());
        form.Show();

        Assert.Equal("Temperature", Field(form, "属性名").Text);
        var upper = (NumericUpDown)Field(form, "上限");
        Assert.Equal(80m, upper.Value);
        upper.Value = 90;
        ((Button)form.AcceptButton).PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        var live = _service.GetActiveConfig(id);
        // The update keeps the Id on the live row at version 2 and leaves the old limits behind as
        // one inactive row of the same module.
        Assert.Equal((2, 90m), (live.Version, live.UpperLimit));
        Assert.Single(_service.GetActiveConfig("示例"), x => !x.IsActive);
    }

    [Fact]
    public void DisableDialogWritesNothingAndHandsOnOperatorAndReason()
    {
        // No AddModules call, so this is the disable mode, in which OK writes nothing.
        using var form = new ThresholdConfigEditForm(_service, 0);
        form.Show();
        Field(form, "操作人").Text = "李四";
        Field(form, "变更原因").Text = "停用";
        ((Button)form.AcceptButton).PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Empty(_service.GetAllActiveConfigs());
        Assert.Equal(("李四", "停用"), (form.GetOperator(), form.GetChangeReason()));
    }
}
