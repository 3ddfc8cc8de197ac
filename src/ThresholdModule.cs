/*
 * Hooks threshold management into the host as a form module: it adds a settings page backed by its
 * own ThresholdConfigService, exposes that form by name and creates the tables; it adds no menus.
 */
using Plugin.Threshold.Model;
using Plugin.Threshold.Service;
using ModuleContracts;
using WinForm.Core.Menu;

namespace Plugin.Threshold
{
    public class ThresholdModule : BaseFormModule<ThresholdModule>
    {
        public override string ModuleName => "阈值管理模块";
        public override ModuleType ModuleType => ModuleType.Form;

        public override void RegisterSettings(ISettingsView settingsView)
        {
            // OnConfigChanged on this instance fires only for changes made through it.
            var thresholdConfigService = new ThresholdConfigService(this.Sugar);
            var form = new ThresholdConfigForm(thresholdConfigService);
            this.Exposed(nameof(ThresholdConfigForm), form);
            settingsView.AddNode("阈值配置", form);
        }

        public override void RegisterViews(IMenuManager menuManager)
        {
            
        }

        protected override void InitTables()
        {
            Sugar.CreateTable<ThresholdConfig>();
            Sugar.CreateTable<ThresholdAttribute>();
        }
    }
}
