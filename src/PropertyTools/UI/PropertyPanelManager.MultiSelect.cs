/*
 * Turns an Inventor selection into a deduplicated list of target documents or virtual component
 * definitions, each with a selection count, plus a summary label and one file name per counted
 * selection. TryResolveMultiSelectInfo handles each selected item by first tracing it to a
 * component occurrence and otherwise treating it as a document. Occurrences are found through
 * recursive type checks, late-bound property probes and Parent-chain walks. Helpers build target
 * keys and display names from the document path and model-state info. Panel theme colors are
 * reapplied only when they differ from the last applied set, cached in m_lastAppliedPanelColors,
 * and paste outcomes are gathered into a report.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
/// <summary>
///
/// Manages PropertyPanel lifecycle and document events
///
/// </summary>
internal sealed partial class PropertyPanelManager : IDisposable
{
  #region Multi-select helpers

  /// <summary>
  /// Keeps documents, virtualDefs and counts as parallel lists with one index per distinct key, and
  /// uses indexByKey to bump the count on repeat selections. Returns null when nothing resolves.
  /// Example: two instances of A.ipt plus one B.iam give documents [A, B], counts [2, 1], file
  /// names [A.ipt, A.ipt, B.iam] and the label "2 parts, 1 assy".
  /// </summary>
  private static MultiSelectInfo TryResolveMultiSelectInfo(SelectSet selectSet)
  {
    var documents = new System.Collections.Generic.List<Document>();
    var virtualDefs = new System.Collections.Generic.List<object>();
    var counts = new System.Collections.Generic.List<int>();
    // Both key collections ignore case, so paths that differ only in letter case merge into one
    // entry.
    var seenKeys = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var indexByKey = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    try
    {
      var count = selectSet.Count;
      // SelectSet is indexed from 1 through Count inclusive.
      for (var i = 1; i <= count; i++)
      {
        try
        {
         var item = selectSet[i];
          var occurrence = TryResolveOccurrenceFromSelection(item);
          if (occurrence != null)
          {
            var virtDef = TryGetVirtualDefinition(occurrence);
            if (virtDef != null)
            {
              // The key falls back from the definition's DisplayName to the occurrence Name, then
              // to the loop index. The index fallback is unique per item, so such an entry never
              // merges with another.
              var virtKey = "Virtual|" + (virtDef.DisplayName ?? TryReadStringProperty(occurrence, "Name") ?? i.ToString());
              // When a new key's definition has no Document, the key is still marked as seen but
              // gets no index. Later items with that key are then neither added nor counted.
              if (seenKeys.Add(virtKey))
              {
                var vDoc = virtDef.Document as Document;
                if (vDoc != null)
                {
                  documents.Add(vDoc);
                  virtualDefs.Add(virtDef);
                  counts.Add(1);
                  indexByKey[virtKey] = documents.Count - 1;
                }
              }
              else if (indexByKey.TryGetValue(virtKey, out var vi))
              {
                counts[vi]++;
              }

              // Virtual components stop here and never reach the document lookup below.
              continue;
            }

            var document = GetDocumentFromOccurrence(occurrence);
            if (document != null)
            {
              // The key is the full path, else the display name, else an empty string, so unsaved
              // documents that share a display name merge.
              var key = !string.IsNullOrWhiteSpace(document.FullFileName) ? document.FullFileName : document.DisplayName ?? string.Empty;
              if (seenKeys.Add(key))
              {
                documents.Add(document);
                virtualDefs.Add(null);
                counts.Add(1);
                indexByKey[key] = documents.Count - 1;
              }
              else if (indexByKey.TryGetValue(key, out var di))
              {
                counts[di]++;
              }
            }

            // An occurrence whose document cannot be read adds nothing and is not retried as a
            // direct document selection.
            continue;
          }

          // Items that do not trace to any occurrence are tried as a document selection instead.
          var direct = TryResolveDocumentFromSelection(item);
          if (direct != null)
          {
            var key = !string.IsNullOrWhiteSpace(direct.FullFileName) ? direct.FullFileName : direct.DisplayName ?? string.Empty;
            if (seenKeys.Add(key))
            {
              documents.Add(direct);
              virtualDefs.Add(null);
              counts.Add(1);
              indexByKey[key] = documents.Count - 1;
            }
            else if (indexByKey.TryGetValue(key, out var di))
            {
              counts[di]++;
            }
          }
        }
        catch (System.Runtime.InteropServices.COMException)
        {
          continue;
        }
        catch (InvalidCastException)
        {
          continue;
        }
      }
    }
    catch (System.Runtime.InteropServices.COMException ex)
    {
      PropertyToolsLog.Write("PropertyPanelManager", "TryResolveMultiSelectInfo failed while iterating SelectSet.", ex);
    }

    if (documents.Count == 0)
    {
      return null;
    }

    var partCount = 0;
    var assyCount = 0;
    var virtualCount = 0;
    var fileNames = new System.Collections.Generic.List<string>();
    for (var fi = 0; fi < documents.Count; fi++)
    {
      var doc = documents[fi];
      var isVirtual = virtualDefs[fi] != null;
      // Math.Max(1, …) makes every entry count at least once when it is summarized.
      var cnt = fi < counts.Count ? Math.Max(1, counts[fi]) : 1;
      if (isVirtual)
      {
        virtualCount += cnt;
        // The name comes from the typed definition, then from a late-bound DisplayName read, then
        // from the literal "virtual".
        var virtName = (virtualDefs[fi] as VirtualComponentDefinition)?.DisplayName
            ?? TryReadStringProperty(virtualDefs[fi], "DisplayName")
            ?? "virtual";
        // Each entry's name is repeated count times, so fileNames has one line per counted
        // selection rather than one per distinct document.
        for (var rep = 0; rep < cnt; rep++)
        {
          fileNames.Add(virtName + " (virtual)");
        }

        continue;
      }

      // Every non-assembly document type is counted as a part.
      if (doc.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
      {
        assyCount += cnt;
      }
      else
      {
        partCount += cnt;
      }

      var fileName = string.IsNullOrWhiteSpace(doc.FullFileName) ? doc.DisplayName : System.IO.Path.GetFileName(doc.FullFileName);
      for (var rep = 0; rep < cnt; rep++)
      {
        fileNames.Add(fileName);
      }
    }

    // Null, rather than a list of nulls, tells consumers that no virtual components were selected.
    var resolvedVirtuals = virtualDefs.Any(v => v != null) ? virtualDefs : null;
    var summaryLabel = BuildMultiSelectSummaryLabel(partCount, assyCount, virtualCount);
    return new MultiSelectInfo(documents, summaryLabel, fileNames, resolvedVirtuals, counts);
  }

  /// <summary>
  /// Omits zero counts and joins the rest with commas. Example: (1, 2, 0) gives "1 part, 2 assys",
  /// and all zeros give an empty string. "virtual" keeps the same form in the plural.
  /// </summary>
  private static string BuildMultiSelectSummaryLabel(int partCount, int assyCount, int virtualCount = 0)
  {
    var parts = new System.Collections.Generic.List<string>();
    if (partCount > 0)
    {
      parts.Add(partCount == 1 ? "1 part" : $"{partCount} parts");
    }

    if (assyCount > 0)
    {
      parts.Add(assyCount == 1 ? "1 assy" : $"{assyCount} assys");
    }

    if (virtualCount > 0)
    {
      parts.Add(virtualCount == 1 ? "1 virtual" : $"{virtualCount} virtual");
    }

    return string.Join(", ", parts);
  }

  #endregion
  #region Document resolution

  /// <summary>
  /// Tries, in order: a direct occurrence, a curve segment's Parent, a drawing curve's model
  /// geometry and its parent chain, then named property probes, then the item's own parent chain.
  /// The depth cap of 10 bounds recursion when objects refer back to each other.
  /// </summary>
  private static ComponentOccurrence TryResolveOccurrenceFromSelection(object selectedItem, int depth = 0)
  {
    if (selectedItem == null || depth > 10)
    {
      return null;
    }

    if (selectedItem is ComponentOccurrence occurrence)
    {
      return occurrence;
    }

    // Resolve drawing curve segments by following Parent.
    if (selectedItem is DrawingCurveSegment drawingCurveSegment)
    {
      return TryResolveOccurrenceFromSelection(drawingCurveSegment.Parent, depth + 1);
    }

    if (selectedItem is DrawingCurve drawingCurve)
    {
      try
      {
        // Reading ModelGeometry can throw for some curves, and the empty catch lets the generic
        // probing below still run.
        object geometry = drawingCurve.ModelGeometry;
        // The reference check stops an object that returns itself from recursing straight back
        // into the same call.
        if (geometry != null && geometry != selectedItem)
        {
          var resolvedFromModelGeometry = TryResolveOccurrenceFromSelection(geometry, depth + 1);
          if (resolvedFromModelGeometry != null)
          {
            return resolvedFromModelGeometry;
          }

          var viaParentChain = TryResolveOccurrenceViaParentChain(geometry, maxHops: 3);
          if (viaParentChain != null)
          {
            return viaParentChain;
          }
        }
      }
      catch
      {
      }
    }

    // Generic property probing — handles any drawing annotation object that
    // exposes a reference back to its parent occurrence.
    string[] occurrenceProps = new[] {
      "ContainingOccurrence",
      "Occurrence",
      "ComponentOccurrence",
      "NativeOccurrence",
      "NativeObject"
    };

    // InvokeMember with GetProperty performs late-bound property reads on the COM object. A
    // property the object lacks throws, is swallowed, and the next name is tried, so the first
    // name that leads to an occurrence wins.
    foreach (var prop in occurrenceProps)
    {
      try
      {
        var val = selectedItem.GetType().InvokeMember(
            prop, System.Reflection.BindingFlags.GetProperty,
            null, selectedItem, null);
        if (val == null || val == selectedItem)
        {
          continue;
        }

        var traced = TryResolveOccurrenceFromSelection(val, depth + 1);
        if (traced != null)
        {
          return traced;
        }
      }
      catch
      {
      }
    }

    return TryResolveOccurrenceViaParentChain(selectedItem, maxHops: 3);
  }

  /// <summary>
  /// Follows Parent up to maxHops levels and tests each level for an occurrence. With maxHops 3 it
  /// tests the item, its parent and its grandparent. Any failure to read Parent, a null parent or a
  /// self-parent ends the walk with null.
  /// </summary>
  private static ComponentOccurrence TryResolveOccurrenceViaParentChain(object item, int maxHops)
  {
    var current = item;
    for (var hop = 0; hop < maxHops && current != null; hop++)
    {
      if (current is ComponentOccurrence occurrence)
      {
        return occurrence;
      }

      try
      {
        object parent = current.GetType().InvokeMember(
            "Parent",
            System.Reflection.BindingFlags.GetProperty,
            null,
            current,
            null);

        if (parent == null || parent == current)
        {
          return null;
        }

        current = parent;
      }
      catch
      {
        return null;
      }
    }

    return null;
  }

  #endregion
  #region Model state detection

  /// <summary>
  /// A whole-document target is always editable and non-virtual, and its key includes the
  /// document's model-state info.
  /// </summary>
  private static PropertyTargetContext CreateTargetContext(Document document)
  {
    var modelStateInfo = DetectModelStateInfo(document);
    return new PropertyTargetContext(
        document,
        GetDocumentDisplayName(document),
        CanEdit: true,
        TargetKey: BuildTargetKey(document, modelStateInfo),
        ModelStateInfo: modelStateInfo,
        IsVirtual: false,
        VirtualDefinition: null);
  }

  /// <summary>
  /// Example: path C:\a.ipt, a non-None scope and names ["Master", " ", "S1"] give
  /// "C:\a.ipt|ModelStateScope=&lt;scope&gt;|ModelStates=Master|S1", since blank names are dropped.
  /// A null or empty name array leaves "ModelStates=" with nothing after it, and a selection key is
  /// appended as "|Selection=…".
  /// </summary>
  private static string BuildTargetKey(Document document, ModelStateInfo modelStateInfo, string selectionKey = null)
  {
    var documentKey = GetDocumentKey(document);
    if (document == null)
    {
      return documentKey;
    }

    if (modelStateInfo == null || modelStateInfo.Scope == ModelStateScope.None)
    {
      return string.IsNullOrWhiteSpace(selectionKey)
          ? documentKey
          : documentKey + "|Selection=" + selectionKey;
    }

    var modelStateKey = modelStateInfo.ModelStateNames == null || modelStateInfo.ModelStateNames.Length == 0
        ? string.Empty
        : string.Join("|", modelStateInfo.ModelStateNames.Where(name => !string.IsNullOrWhiteSpace(name)));

    var baseKey = $"{documentKey}|ModelStateScope={modelStateInfo.Scope}|ModelStates={modelStateKey}";
    return string.IsNullOrWhiteSpace(selectionKey)
        ? baseKey
        : baseKey + "|Selection=" + selectionKey;
  }

  /// <summary>
  /// Unlike GetDocumentKey, this returns an empty string for an unsaved document instead of falling
  /// back to the display name.
  /// </summary>
  private static string GetDocumentFilePath(Document document)
  {
    if (document == null)
    {
      return string.Empty;
    }

    if (!string.IsNullOrWhiteSpace(document.FullFileName))
    {
      return document.FullFileName;
    }

    return string.Empty;
  }

  /// <summary>
  /// Uses the full path for uniqueness. GetDocumentDisplayName uses the same fallback order but
  /// keeps only the file name.
  /// </summary>
  private static string GetDocumentKey(Document document)
  {
    if (document == null)
    {
      return string.Empty;
    }

    if (!string.IsNullOrWhiteSpace(document.FullFileName))
    {
      return document.FullFileName;
    }

    return document.DisplayName;
  }

  private static string GetDocumentDisplayName(Document document)
  {
    if (document == null)
    {
      return "(Not available)";
    }

    if (!string.IsNullOrWhiteSpace(document.FullFileName))
    {
      return System.IO.Path.GetFileName(document.FullFileName);
    }

    return document.DisplayName;
  }

  /// <summary>
  /// Example: occurrence "Bolt:1" with model states ["A", "B"] gives
  /// "Occurrence=Bolt:1|OccurrenceModelStates=A|B". It returns an empty string when the name is
  /// blank and there are no model-state names.
  /// </summary>
  private static string BuildOccurrenceSelectionKey(ComponentOccurrence occurrence, ModelStateInfo modelStateInfo)
  {
    if (occurrence == null)
    {
      return string.Empty;
    }

    var parts = new System.Collections.Generic.List<string>();
    var name = TryReadStringProperty(occurrence, "Name");
    if (!string.IsNullOrWhiteSpace(name))
    {
      parts.Add("Occurrence=" + name);
    }

    if (modelStateInfo?.ModelStateNames != null && modelStateInfo.ModelStateNames.Length > 0)
    {
      var msNames = string.Join("|", modelStateInfo.ModelStateNames.Where(n => !string.IsNullOrWhiteSpace(n)));
      if (!string.IsNullOrWhiteSpace(msNames))
      {
        parts.Add("OccurrenceModelStates=" + msNames);
      }
    }

    return string.Join("|", parts);
  }

  /// <summary>
  /// modelState is dereferenced whenever baseName is not blank, so callers must pass a non-null
  /// value in that case. Example: "Part1.ipt" with SelectedComponent scope becomes "Part1.ipt (All
  /// MS)", and with any other edit scope it becomes "Part1.ipt (MS)".
  /// </summary>
  private static string BuildDisplayName(string baseName, ModelStateInfo modelState, PropertyEditScope scope)
  {
    if (string.IsNullOrWhiteSpace(baseName) || modelState.Scope == ModelStateScope.None)
    {
      return baseName;
    }

    // For SelectedComponent scope the edit targets EVERY model state of the occurrence's document
    // simultaneously, so the suffix must not imply a single MS is being edited.
    var suffix = scope == PropertyEditScope.SelectedComponent
        ? " (All MS)"
        : " (MS)";
    return baseName + suffix;
  }

  /// <summary>
  /// Reading ActiveDocument can throw, so failures are logged and turned into null for the caller.
  /// </summary>
  private Document TryGetActiveDocumentSafe()
  {
    try
    {
      return m_inventorApp.ActiveDocument;
    }
    catch (Exception ex)
    {
      PropertyToolsLog.Write("PropertyPanelManager", "Active document lookup failed.", ex);
      return null;
    }
  }

  /// <summary>
  /// Gives a string meant for log messages, using "(null)" and "(error)" so that a null document
  /// and a failed read can be told apart.
  /// </summary>
  private static string GetSafeDocumentDescription(Document document)
  {
    if (document == null)
    {
      return "(null)";
    }

    try
    {
      return string.IsNullOrWhiteSpace(document.FullFileName)
          ? document.DisplayName
          : document.FullFileName;
    }
    catch (Exception ex)
    {
      PropertyToolsLog.Write("PropertyPanelManager", "Document description lookup failed.", ex);
      return "(error)";
    }
  }

  #endregion

  /// <summary>
  /// Theme failures are logged and swallowed, so a color problem never breaks the caller.
  /// </summary>
  private void ApplyCurrentTheme()
  {
    try
    {
      var targetDocument = TryResolveThemeTargetDocument();
      ApplyThemeForTarget(targetDocument);
    }
    catch (Exception ex)
    {
      PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager theme update failed.", ex);
    }
  }

  /// <summary>
  /// When there is no panel, the cache is cleared so that the next panel created receives its
  /// colors even if they match the previous set. The equality check skips redrawing when the colors
  /// are unchanged.
  /// </summary>
  private void ApplyThemeForTarget(Document targetDocument)
  {
    var matchedCategory = TryMatchCategory(targetDocument);
    var colors = ThemeHelper.GetPanelColors(
        m_inventorApp,
        targetDocument,
        matchedCategory);

    if (m_panelControl == null)
    {
      m_lastAppliedPanelColors = null;
      return;
    }

    if (ArePanelColorsEquivalent(m_lastAppliedPanelColors, colors))
    {
      return;
    }

    m_panelControl.ApplyTheme(colors);
    m_lastAppliedPanelColors = colors;
  }

  /// <summary>
  /// Compares field by field. Any member added to PanelColors must also be added here, or a change
  /// to it alone will not trigger a reapply.
  /// </summary>
  private static bool ArePanelColorsEquivalent(PanelColors left, PanelColors right)
  {
    if (ReferenceEquals(left, right))
    {
      return true;
    }

    if (left == null || right == null)
    {
      return false;
    }

    return left.Background == right.Background &&
        left.SurfaceBackground == right.SurfaceBackground &&
        left.HeaderBackground == right.HeaderBackground &&
        left.ToolbarBackground == right.ToolbarBackground &&
        left.ForegroundText == right.ForegroundText &&
        left.HeaderText == right.HeaderText &&
        left.LabelText == right.LabelText &&
        left.TextBoxBackground == right.TextBoxBackground &&
        left.TextBoxForeground == right.TextBoxForeground &&
        left.ReadOnlyTextBoxBackground == right.ReadOnlyTextBoxBackground &&
        left.ReadOnlyTextBoxForeground == right.ReadOnlyTextBoxForeground &&
        left.ComboBoxBackground == right.ComboBoxBackground &&
        left.ComboBoxForeground == right.ComboBoxForeground &&
        left.EditorBorder == right.EditorBorder &&
        left.ReadOnlyEditorBorder == right.ReadOnlyEditorBorder &&
        left.Separator == right.Separator &&
        left.Border == right.Border &&
        left.ButtonBackground == right.ButtonBackground &&
        left.ButtonForeground == right.ButtonForeground &&
        left.ButtonBorder == right.ButtonBorder &&
        left.ButtonHoverBackground == right.ButtonHoverBackground &&
        left.ButtonPressedBackground == right.ButtonPressedBackground &&
        left.Accent == right.Accent;
  }
  /// <summary>
  /// Each record is one row of a paste report: a value written, a property skipped, a write blocked
  /// with a reason, or an error message.
  /// </summary>
  private readonly record struct PasteWriteEntry(string PropertyDisplayName, string Value, string FileName);
  private readonly record struct PasteSkipEntry(string PropertyDisplayName, string FileName);
  private readonly record struct PasteBlockedEntry(string PropertyDisplayName, string FileName, string Description);
  private readonly record struct PasteErrorEntry(string PropertyDisplayName, string FileName, string Message);

  /// <summary>
  /// Sorts each pasted property's outcome for each file into one of five lists, so results can be
  /// reported by kind.
  /// </summary>
  private sealed class PasteReport
  {
    internal System.Collections.Generic.List<PasteWriteEntry> Written { get; } = new();
    internal System.Collections.Generic.List<PasteSkipEntry> SkippedCategory { get; } = new();
    internal System.Collections.Generic.List<PasteSkipEntry> SkippedReadOnly { get; } = new();
    internal System.Collections.Generic.List<PasteBlockedEntry> Blocked { get; } = new();
    internal System.Collections.Generic.List<PasteErrorEntry> Errors { get; } = new();

    internal void AddWritten(PropertyPanelPropertyValue p, string file)
    {
      Written.Add(new PasteWriteEntry(p.DisplayName, FormatValue(p), file));
    }

    internal void AddSkippedCategory(PropertyPanelPropertyValue p, string file)
    {
      SkippedCategory.Add(new PasteSkipEntry(p.DisplayName, file));
    }

    internal void AddSkippedReadOnly(PropertyPanelPropertyValue p, string file)
    {
      SkippedReadOnly.Add(new PasteSkipEntry(p.DisplayName, file));
    }

    internal void AddBlocked(PropertyPanelPropertyValue p, string file, string description)
    {
      Blocked.Add(new PasteBlockedEntry(p.DisplayName, file, description));
    }

    internal void AddError(PropertyPanelPropertyValue p, string file, string message)
    {
      Errors.Add(new PasteErrorEntry(p.DisplayName, file, message));
    }

    /// <summary>
    /// YesNo values are shown as "yes" or "no", and empty or null text is shown as "(empty)" so
    /// that a blank write is still visible in the report.
    /// </summary>
    private static string FormatValue(PropertyPanelPropertyValue p)
    {
      if (p.Type == PropertyPanelPropertyType.YesNo)
      {
        return p.BoolValue ? "yes" : "no";
      }

      return string.IsNullOrEmpty(p.TextValue) ? "(empty)" : p.TextValue;
    }
  }
}
}
