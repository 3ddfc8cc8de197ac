// Stand-in for the host program's ModuleContracts assembly: what a module derives from and is handed.
using Data.SqlSugar;
using System.Collections.Generic;
using System.Windows.Forms;
using WinForm.Core.Menu;

namespace ModuleContracts
{
    public enum ModuleType
    {
        Form
    }

    /// <summary>
    /// The host's settings window; each node shows one page under its name.
    /// </summary>
    public interface ISettingsView
    {
        void AddNode(string name, Control page);
    }

    /// <summary>
    /// What modules expose by name, shared by all modules and readable by the host.
    /// </summary>
    public static class ModuleExposed
    {
        public static Dictionary<string, object> Objects { get; } = new Dictionary<string, object>();
    }

    public abstract class BaseFormModule<T>
    {
        public abstract string ModuleName { get; }

        public abstract ModuleType ModuleType { get; }

        protected Sugar Sugar { get; private set; }

        /// <summary>
        /// Called by the host to start the module over its database: makes the module's tables.
        /// </summary>
        public void Initialize(Sugar sugar)
        {
            Sugar = sugar;
            InitTables();
        }

        public abstract void RegisterSettings(ISettingsView settingsView);

        public abstract void RegisterViews(IMenuManager menuManager);

        protected abstract void InitTables();

        protected void Exposed(string name, object value)
        {
            ModuleExposed.Objects[name] = value;
        }
    }
}
