/*
 * A dialog that lays out eight labelled inputs above a 取消/确定 row and saves one ThresholdConfig
 * through ThresholdConfigService. The constructor loads the active row when the Id is not 0, and
 * AddModules supplies module types whose Threshold-marked properties fill 属性名 and prefill the
 * description and both limits. On 确定 the inputs become a ThresholdConfig that is validated and
 * then added or updated, and the dialog closes with OK only on success. Without AddModules it
 * closes with OK at once, and the caller reads GetOperator and GetChangeReason.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Plugin.Threshold.Service;

namespace Plugin.Threshold.Model;

/// <summary>
/// The add, edit and disable dialog of the settings page. Id 0 adds a row, any other Id edits that
/// active row with a versioned update; without AddModules it only collects operator and reason.
/// </summary>
public class ThresholdConfigEditForm : Form
{
    private readonly ThresholdConfigService _configService;
    /// <summary>
    /// 0 selects the add path and title; any other value is the Id of the active row to load and
    /// later update.
    /// </summary>
    private readonly int _configId;
    private ComboBox cmbModuleName;
    private TextBox txtName;
    private ComboBox cmbAttribute;
    private TextBox txtAttributeDescription;
    private NumericUpDown numLowerLimit;
    private NumericUpDown numUpperLimit;
    private TextBox txtOperator;
    private TextBox txtChangeReason;
    private Button btnOk;
    private Button btnCancel;
    /// <summary>
    /// Null until AddModules is called; while null, 确定 writes nothing.
    /// </summary>
    private Dictionary<Type, string> _modules;

    public ThresholdConfigEditForm(ThresholdConfigService configService, int configId)
    {
        _configService = configService;
        // Stored before InitializeComponents, which reads it to pick the title.
        _configId = configId;
        // Creates every control, so the loading below must come after it.
        InitializeComponents();

        if (configId != 0)
        {
            var config = configService.GetActiveConfig(configId);
            cmbModuleName.Text = config.ModuleName;
            txtName.Text = config.Name;
            cmbAttribute.Text = config.Attribute;
            txtAttributeDescription.Text = config.AttributeDescription;
            numLowerLimit.Value = config.LowerLimit;
            numUpperLimit.Value = config.UpperLimit;
        }
    }

    private void InitializeComponents()
    {
        this.Text = _configId == 0 ? "添加配置" : "编辑配置";
        this.Size = new Size(420, 340);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.StartPosition = FormStartPosition.CenterParent;

        cmbModuleName = new ComboBox { Dock = DockStyle.Fill };
        txtName = new TextBox { Dock = DockStyle.Fill };
        cmbAttribute = new ComboBox { Dock = DockStyle.Fill };
        txtAttributeDescription = new TextBox { Dock = DockStyle.Fill };
        // The range is widened to all of decimal because setting Value outside a NumericUpDown's
        // range throws, and the default range of 0 to 100 would reject limits such as -20.
        numLowerLimit = new NumericUpDown { Dock = DockStyle.Fill, DecimalPlaces = 2, Minimum = decimal.MinValue, Maximum = decimal.MaxValue };
        numUpperLimit = new NumericUpDown { Dock = DockStyle.Fill, DecimalPlaces = 2, Minimum = decimal.MinValue, Maximum = decimal.MaxValue };
        txtOperator = new TextBox { Dock = DockStyle.Fill };
        txtChangeReason = new TextBox { Dock = DockStyle.Fill };

        // 字段：标签与列表的列名相同
        TableLayoutPanel pnlFields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
        pnlFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        pnlFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Added in pairs to a two-column table, so each label sits left of its field and the field
        // directly follows its label in the panel's Controls.
        var fields = new (string Label, Control Field)[]
        {
            ("模块名称", cmbModuleName), ("配置名称", txtName), ("属性名", cmbAttribute), ("属性描述", txtAttributeDescription),
            ("下限", numLowerLimit), ("上限", numUpperLimit), ("操作人", txtOperator), ("变更原因", txtChangeReason)
        };
        foreach (var (label, field) in fields)
        {
            pnlFields.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            pnlFields.Controls.Add(field);
        }

        // 按钮面板
        FlowLayoutPanel pnlButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 50,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(5)
        };

        // Cancel carries its own DialogResult and closes at once; OK has none, so the dialog
        // closes only when BtnOk_Click sets one.
        btnCancel = new Button { Text = "取消", Width = 100, Height = 35, DialogResult = DialogResult.Cancel };
        btnOk = new Button { Text = "确定", Width = 100, Height = 35 };
        // With RightToLeft flow the first control added, 取消, ends up at the right edge.
        pnlButtons.Controls.AddRange(new Control[] { btnCancel, btnOk });
        this.AcceptButton = btnOk;
        this.CancelButton = btnCancel;

        // 事件绑定
        cmbModuleName.SelectedIndexChanged += CmbModuleName_SelectedIndexChanged;
        cmbAttribute.SelectedIndexChanged += CmbAttribute_SelectedIndexChanged;
        btnOk.Click += BtnOk_Click;

        this.Controls.Add(pnlFields);
        this.Controls.Add(pnlButtons);
    }

    /// <summary>
    /// Lists the modules' names in 模块名称; both boxes still take typed text.
    /// </summary>
    public void AddModules(Dictionary<Type, string> modules)
    {
        // Once set, even to an empty dictionary, 确定 builds and writes a row instead of only
        // closing.
        _modules = modules;
        cmbModuleName.Items.AddRange(modules.Values.ToArray());
    }

    private Type SelectedModuleType()
    {
        // Matches each display name against the box text, typed or chosen; with no match or no
        // modules the result is null. For {Sample: 示例} the text 示例 gives typeof(Sample).
        return _modules?.FirstOrDefault(m => m.Value == cmbModuleName.Text).Key;
    }

    private void CmbModuleName_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Cleared first so a newly chosen module never keeps the previous module's properties; an
        // unknown module leaves the list empty.
        cmbAttribute.Items.Clear();
        var moduleType = SelectedModuleType();
        if (moduleType == null) return;

        // For a type with Temperature and Pressure marked and Serial not, the list becomes
        // Temperature and Pressure.
        foreach (var property in moduleType.GetProperties().Where(p => p.GetCustomAttribute<ThresholdAttribute>() != null))
        {
            cmbAttribute.Items.Add(property.Name);
        }
    }

    private void CmbAttribute_SelectedIndexChanged(object sender, EventArgs e)
    {
        // An unknown module, a name that is not a property, or an unmarked property ends in null,
        // and whatever was typed is left as it is.
        var thresholdAttr = SelectedModuleType()?.GetProperty(cmbAttribute.Text)?.GetCustomAttribute<ThresholdAttribute>();
        if (thresholdAttr == null) return;

        txtAttributeDescription.Text = thresholdAttr.Description;
        // The two limits are copied without checking their order; that check happens on save.
        numLowerLimit.Value = thresholdAttr.LowerLimit;
        numUpperLimit.Value = thresholdAttr.UpperLimit;
    }

    /// <summary>
    /// The try wraps the awaited service calls, so a failed save shows a message box instead of
    /// escaping this async void handler.
    /// </summary>
    private async void BtnOk_Click(object sender, EventArgs e)
    {
        // The disable dialog only collects operator and reason; the page disables the row itself.
        if (_modules == null)
        {
            this.DialogResult = DialogResult.OK;
            return;
        }

        try
        {
            // Id carries _configId so an update targets the loaded row; Version, IsActive and
            // UpdateTime keep ThresholdConfig's defaults.
            var config = new ThresholdConfig
            {
                Id = _configId,
                ModuleName = cmbModuleName.Text,
                Name = txtName.Text,
                Attribute = cmbAttribute.Text,
                AttributeDescription = txtAttributeDescription.Text,
                LowerLimit = numLowerLimit.Value,
                UpperLimit = numUpperLimit.Value,
                Operator = txtOperator.Text,
                ChangeReason = txtChangeReason.Text
            };
            // AddConfigAsync does not validate, so an add is checked here before anything is written.
            config.Validate();

            if (_configId == 0)
                await _configService.AddConfigAsync(config);
            else
                await _configService.UpdateConfigAsync(config);

            // Reached only when the save did not throw; after an error the dialog stays open with
            // the inputs intact.
            this.DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存配置失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The disable path reads these after the dialog returns, since it writes nothing itself.
    /// </summary>
    public string GetOperator()
    {
        return txtOperator.Text;
    }

    public string GetChangeReason()
    {
        return txtChangeReason.Text;
    }
}
