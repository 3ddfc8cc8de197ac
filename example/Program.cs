// Stand-in host: does the host program's part for the threshold plug-in and no more.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Data.SqlSugar;
using ModuleContracts;
using Plugin.Threshold;
using Plugin.Threshold.Model;
using WinForm.Core.Menu;

static class Program
{
    [STAThread]
    static void Main()
    {
        var sugar = new Sugar();
        var module = new ThresholdModule();
        module.Initialize(sugar);

        var window = new SettingsWindow();
        module.RegisterSettings(window);
        module.RegisterViews(window);

        var page = (ThresholdConfigForm)ModuleExposed.Objects[nameof(ThresholdConfigForm)];
        page.InitModules(new Dictionary<Type, string> { { typeof(SampleDevice), "示例设备" } });
        // Mono's DataGridView, unlike .NET's, does not fill in the colours that the page's cell
        // styles leave empty, so without these its text would not show.
        foreach (var grid in page.Controls.OfType<DataGridView>())
        {
            grid.ColumnHeadersDefaultCellStyle.ForeColor = grid.DefaultCellStyle.ForeColor = SystemColors.ControlText;
            grid.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            grid.DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
        }
        Application.Run(window);
    }
}

/// <summary>
/// Another module's data, as a host would hand it to the page.
/// </summary>
class SampleDevice
{
    [Threshold("温度", 80, -20)]
    public decimal Temperature { get; set; }

    [Threshold("压力", 1.5, 0.2)]
    public decimal Pressure { get; set; }

    public decimal SerialNumber { get; set; }
}

/// <summary>
/// The host's settings window: one tab per page given to AddNode.
/// </summary>
class SettingsWindow : Form, ISettingsView, IMenuManager
{
    private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };

    public SettingsWindow()
    {
        this.Text = "设置";
        this.Size = new Size(1200, 650);
        this.Controls.Add(_tabs);
    }

    public void AddNode(string name, Control page)
    {
        var tab = new TabPage(name);
        page.Dock = DockStyle.Fill;
        tab.Controls.Add(page);
        _tabs.TabPages.Add(tab);
    }
}
