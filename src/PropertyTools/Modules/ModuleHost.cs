/*
 * Gives a loaded module a narrow view of the host: the Inventor application, client id, activation
 * state, directory and category lookups, logging tagged with the module id, and a document-saving
 * event. Configuration lookups catch any exception, log it under the module id, and fall back to
 * the modules directory or an empty list. Event suppression comes from a callback passed at
 * construction, and the owner fires DocumentSaving through RaiseDocumentSaving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.Modules;

/// <summary>
/// Exposes stable host services and narrow Inventor operations to a loaded module.
/// </summary>
internal sealed class ModuleHost : IModuleHost
{
    private readonly string m_modulesDirectory;
    private readonly Func<IDisposable> m_suppressDocumentChangeEvents;
    private readonly string m_moduleId;

    public Inventor.Application InventorApp { get; }
    public string AddInClientId { get; }
    public bool IsActivated { get; }

    internal ModuleHost(Inventor.Application inventorApp, string clientId, string modulesDirectory, string moduleId, Func<IDisposable> suppressDocumentChangeEvents = null, bool isActivated = false)
    {
        InventorApp = inventorApp;
        AddInClientId = clientId;
        m_modulesDirectory = modulesDirectory;
        m_moduleId = moduleId;
        m_suppressDocumentChangeEvents = suppressDocumentChangeEvents;
        IsActivated = isActivated;
    }

    public IDisposable SuppressDocumentChangeEvents()
    {
        // With no callback, or one returning null, a shared do-nothing disposable is returned, so
        // callers can always wrap work in a using block.
        return m_suppressDocumentChangeEvents?.Invoke() ?? NoopDisposable.Instance;
    }

    /// <summary>
    /// Uses the given id rather than this host's own module id and does not check that the
    /// directory exists.
    /// </summary>
    public string GetModuleDirectory(string moduleId) => Path.Combine(m_modulesDirectory, moduleId);

    public string GetConfigDirectory()
    {
        try
        {
            return PropertyToolsConfigurationStore.Load().ConfigurationFolderPath;
        }
        catch (Exception exception)
        {
            PropertyToolsLog.Write(m_moduleId, "Config directory lookup failed; falling back to modules directory.", exception);
            return m_modulesDirectory;
        }
    }

    public IReadOnlyList<DocumentCategoryDefinition> GetDocumentCategories()
    {
        try
        {
            return PropertyToolsConfigurationStore.Load().DocumentCategories ?? Array.Empty<DocumentCategoryDefinition>();
        }
        catch (Exception exception)
        {
            PropertyToolsLog.Write(m_moduleId, "Document category lookup failed.", exception);
            return Array.Empty<DocumentCategoryDefinition>();
        }
    }

    public void Log(string message, Exception exception = null)
    {
        if (exception == null)
        {
            PropertyToolsLog.Write(m_moduleId, message);
            return;
        }

        PropertyToolsLog.Write(m_moduleId, message, exception);
    }

    public event EventHandler<DocumentSavingEventArgs> DocumentSaving;

    internal void RaiseDocumentSaving(Inventor.Document document)
    {
        // Handlers run synchronously on the caller's thread, so an exception from a handler
        // reaches the code raising the event.
        DocumentSaving?.Invoke(this, new DocumentSavingEventArgs(document));
    }

    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();

        public void Dispose()
        {
        }
    }
}
