/*
 * A WinForms user control that lists active threshold configurations in a read-only grid and lets
 * the user add, edit, disable or reload them. The constructor builds the grid and button panel,
 * then starts a load. Every change path ends by calling LoadConfigs, which refills the grid from
 * the service. Add and edit open ThresholdConfigEditForm modally and hand it the module map set
 * through InitModules. Disable reuses the same dialog only to collect an operator and a reason,
 * then calls the service and publishes a "ThresholdChanged" event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Plugin.Threshold.Service;
using Plugin.Threshold.Model;

namespace Plugin.Threshold.Model;

public class ThresholdConfigForm : UserControl
{
    private readonly ThresholdConfigService _configService;
    private DataGridView dgvConfigs;
    private Button btnAdd;
    private Button btnEdit;
    private Button btnDisable;
    private Button btnRefresh;
    /// <summary>
    /// Starts empty, so until InitModules is called the add and edit dialogs receive an empty map.
    /// </summary>
    private Dictionary<Type, string> _modules = new Dictionary<Type, string>();

    public ThresholdConfigForm(ThresholdConfigService configService)
    {
        _configService = configService;
        // Components must exist before LoadConfigs runs, because it writes rows into dgvConfigs.
        InitializeComponents();
        LoadConfigs();
    }

    private void InitializeComponents()
    {
        this.Text = "阈值配置管理";
        this.Size = new Size(1200, 600);

        // 配置列表
        dgvConfigs = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true
        };

        // Column order must match the argument order of Rows.Add in LoadConfigs. Edit and disable
        // read the "Id" column by name to get the selected configuration's id.
        dgvConfigs.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "ID", Width = 50 },
            new DataGridViewTextBoxColumn { Name = "ModuleName", HeaderText = "模块名称", Width = 100 },
            new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "配置名称", Width = 100 },
            new DataGridViewTextBoxColumn { Name = "Attribute", HeaderText = "属性名", Width = 100 },
            new DataGridViewTextBoxColumn { Name = "AttributeDescription", HeaderText = "属性描述", Width = 100 },
            new DataGridViewTextBoxColumn { Name = "LowerLimit", HeaderText = "下限", Width = 80 },
            new DataGridViewTextBoxColumn { Name = "UpperLimit", HeaderText = "上限", Width = 80 },
            new DataGridViewTextBoxColumn { Name = "Version", HeaderText = "版本", Width = 50 },
            new DataGridViewCheckBoxColumn { Name = "IsActive", HeaderText = "是否生效", Width = 80 },
            new DataGridViewTextBoxColumn { Name = "Operator", HeaderText = "操作人", Width = 80 },
            new DataGridViewTextBoxColumn { Name = "UpdateTime", HeaderText = "更新时间", Width = 120 }
        );

        // 设置DataGridView样式
        dgvConfigs.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            Font = new Font("Misans", 9, FontStyle.Bold),
            Alignment = DataGridViewContentAlignment.MiddleCenter
        };

        dgvConfigs.DefaultCellStyle = new DataGridViewCellStyle
        {
            Font = new Font("Misans", 9)
        };

        // 按钮面板
        FlowLayoutPanel pnlButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 50,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(5)
        };

        btnAdd = new Button { Text = "添加配置", Width = 100, Height = 40 };
        btnEdit = new Button { Text = "编辑配置", Width = 100, Height = 40 };
        btnDisable = new Button { Text = "禁用配置", Width = 100, Height = 40 };
        btnRefresh = new Button { Text = "刷新", Width = 100, Height = 40 };

        pnlButtons.Controls.AddRange(new Control[] { btnAdd, btnEdit, btnDisable, btnRefresh });

        // 事件绑定
        btnAdd.Click += BtnAdd_Click;
        btnEdit.Click += BtnEdit_Click;
        btnDisable.Click += BtnDisable_Click;
        btnRefresh.Click += BtnRefresh_Click;

        // 添加控件到窗体
        this.Controls.Add(dgvConfigs);
        // The Fill grid is added before the Bottom panel. WinForms docks the later-added panel
        // first, so the grid fills only the space above the buttons.
        this.Controls.Add(pnlButtons);
    }

    /// <summary>
    /// async void, so callers cannot await it: the constructor, add, edit, disable and refresh all
    /// return before the grid is refilled. Each call clears and refills the grid in one step after
    /// its fetch, so a second call while one is pending leaves the rows of one fetch only.
    /// </summary>
    private async void LoadConfigs()
    {
        try
        {
            // Rows are cleared after the await, so during the fetch the grid keeps its rows, and if
            // the fetch throws they stay beside the error box.
            var configs = await _configService.GetAllActiveConfigsAsync();
            dgvConfigs.Rows.Clear();
            
            foreach (var config in configs)
            {
                dgvConfigs.Rows.Add(
                    config.Id,
                    config.ModuleName,
                    config.Name,
                    config.Attribute,
                    config.AttributeDescription,
                    config.LowerLimit,
                    config.UpperLimit,
                    config.Version,
                    config.IsActive,
                    config.Operator,
                    config.UpdateTime
                );
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载配置失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BtnAdd_Click(object sender, EventArgs e)
    {
        // Passes 0 as the id, as disable does, while edit passes the selected row's id. The using
        // block disposes the dialog after it closes.
        using (var form = new ThresholdConfigEditForm(_configService, 0))
        {
            form.AddModules(_modules);
            // The grid reloads only on OK; cancelling leaves the current rows untouched.
            if (form.ShowDialog() == DialogResult.OK)
            {
                LoadConfigs();
            }
        }
    }

    private void BtnEdit_Click(object sender, EventArgs e)
    {
        // With MultiSelect off and full-row selection, at most one row is selected. If none is
        // selected, the click does nothing.
        if (dgvConfigs.SelectedRows.Count == 0) return;

        var selectedRow = dgvConfigs.SelectedRows[0];
        // The cell holds the Id value written by LoadConfigs, converted back to int. A row showing
        // Id 7 opens the dialog with configId 7.
        int configId = Convert.ToInt32(selectedRow.Cells["Id"].Value);

        using (var form = new ThresholdConfigEditForm(_configService, configId))
        {
            form.AddModules(_modules);
            if (form.ShowDialog() == DialogResult.OK)
            {
                LoadConfigs();
            }
        }
    }

    /// <summary>
    /// This is an async void handler, so exceptions from DisableConfigAsync are caught only by the
    /// try block below. A "No" answer or a cancelled dialog returns without calling the service.
    /// </summary>
    private async void BtnDisable_Click(object sender, EventArgs e)
    {
        if (dgvConfigs.SelectedRows.Count == 0) return;

        var selectedRow = dgvConfigs.SelectedRows[0];
        int configId = Convert.ToInt32(selectedRow.Cells["Id"].Value);

        var result = MessageBox.Show("确定要禁用该配置吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (result == DialogResult.Yes)
        {
            // The dialog opens with id 0 and no modules and is only retitled. After OK, only
            // GetOperator and GetChangeReason are read from it.
            using (var form = new ThresholdConfigEditForm(_configService, 0))
            {
                form.Text = "禁用配置";
                if (form.ShowDialog() == DialogResult.OK)
                {
                    // Only Id, Operator and ChangeReason are set. Every other property keeps its
                    // default value.
                    var config = new ThresholdConfig
                    {
                        Id = configId,
                        Operator = form.GetOperator(),
                        ChangeReason = form.GetChangeReason()
                    };

                    try
                    {
                        await _configService.DisableConfigAsync(config);
                        // LoadConfigs is not awaited, so the event below is published before the
                        // grid has refilled. If DisableConfigAsync throws, neither the reload nor
                        // the publish happens.
                        LoadConfigs();
                        Core.EventCenter.Instance.Publish("ThresholdChanged", null, false);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"禁用配置失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
    }

    private void BtnRefresh_Click(object sender, EventArgs e)
    {
        // Same unawaited reload used after add, edit and disable. Repeated clicks each start their
        // own fetch.
        LoadConfigs();
    }

    public void InitModules(Dictionary<Type, string> modules)
    {
        // Stores the caller's dictionary reference itself, so later changes the caller makes to it
        // reach dialogs opened afterwards.
        _modules = modules;
    }
} 
