using PropertyTools.Configuration;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PropertyTools.Modules
{
    /// <summary>
    /// Each member is a single bit, so filters combine with bitwise OR; for example, Part |
    /// Assembly is 5, and All is 15 (1+2+4+8). Check membership with a mask test, such as (filter
    /// &amp; Part) != 0. HasFlag(None) is always true, so it cannot detect an empty filter; compare
    /// the filter to None instead.
    /// </summary>
    [Flags]
    /// <summary>
    /// Represents the document tab filters.
    /// </summary>
    public enum DocumentTabFilter
    {
        /// <summary>
        /// Represents the none option.
        /// </summary>
        None = 0,
        /// <summary>
        /// Represents the part option.
        /// </summary>
        Part = 1 << 0,
        /// <summary>
        /// Represents the sheet metal option.
        /// </summary>
        SheetMetal = 1 << 1,
        /// <summary>
        /// Represents the assembly option.
        /// </summary>
        Assembly = 1 << 2,
        /// <summary>
        /// Represents the drawing option.
        /// </summary>
        Drawing = 1 << 3,
        /// <summary>
        /// Represents the all option.
        /// </summary>
        All = Part | SheetMetal | Assembly | Drawing
    }

    /// <summary>
    /// Defines a module that can auto-size documents.
    /// </summary>
    public interface IAutoSizeCapable
    {
        /// <summary>
        /// Gets the auto-size state of a document.
        /// </summary>
        (bool, bool) GetAutoSizeInfo(Inventor.Document document);

        /// <summary>
        /// Gets the small auto-size icon.
        /// </summary>
        Bitmap GetAutoSizeSmallIcon();

        /// <summary>
        /// Runs auto-size on a document.
        /// </summary>
        bool RunAutoSize(Inventor.Document document);

        /// <summary>
        /// Deactivates auto-size on a document.
        /// </summary>
        void DeactivateAutoSize(Inventor.Document document);
    }

    /// <summary>
    /// Defines the services the host offers to modules.
    /// </summary>
    public interface IModuleHost
    {
        /// <summary>
        /// Gets the application instance.
        /// </summary>
        Inventor.Application InventorApp
        {
            get;
        }

        /// <summary>
        /// Gets the add-in client id.
        /// </summary>
        string AddInClientId
        {
            get;
        }

        /// <summary>
        /// Gets the directory of a module.
        /// </summary>
        string GetModuleDirectory(string moduleId);

        /// <summary>
        /// Gets the configuration directory.
        /// </summary>
        string GetConfigDirectory();

        /// <summary>
        /// Gets the document categories.
        /// </summary>
        IReadOnlyList<DocumentCategoryDefinition> GetDocumentCategories();

        /// <summary>
        /// Writes a log message.
        /// </summary>
        void Log(string message, Exception exception = null);

        /// <summary>
        /// Gets whether the add-in is activated.
        /// </summary>
        bool IsActivated
        {
            get;
        }

        /// <summary>
        /// Suppresses document change events until disposed.
        /// </summary>
        IDisposable SuppressDocumentChangeEvents();

        /// <summary>
        /// Occurs when a document is saving.
        /// </summary>
        event EventHandler<DocumentSavingEventArgs> DocumentSaving;
    }

    /// <summary>
    /// Defines a module settings page.
    /// </summary>
    public interface IModuleSettingsPage
    {
        /// <summary>
        /// Saves the page settings.
        /// </summary>
        void Save();
    }

    /// <summary>
    /// Defines a module that provides extra settings tabs.
    /// </summary>
    public interface IModuleWithExtraSettingsTabs
    {
        /// <summary>
        /// Creates the extra settings tabs.
        /// </summary>
        IReadOnlyList<ExtraSettingsTab> CreateExtraSettingsTabs();
    }

    /// <summary>
    /// Defines a pluggable module.
    /// </summary>
    public interface IPropertyToolsModule : IDisposable
    {
        /// <summary>
        /// Gets the module id.
        /// </summary>
        string ModuleId
        {
            get;
        }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        string DisplayName
        {
            get;
        }

        /// <summary>
        /// Initializes the module with its host.
        /// </summary>
        void Initialize(IModuleHost host);

        /// <summary>
        /// Gets the ribbon buttons of the module.
        /// </summary>
        IReadOnlyList<ModuleButtonDescriptor> GetRibbonButtons();

        /// <summary>
        /// Creates the settings page of the module.
        /// </summary>
        Control CreateSettingsPage();
    }
}
