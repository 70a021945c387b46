/*
 * Turns whatever object an Inventor selection or input event yields into a target whose properties
 * the panel can show: an assembly occurrence, a virtual component, or a whole document.
 * ResolveSelectionEntity tries occurrence-level resolution through
 * TryResolveTargetContextFromSelection first, and only then falls back to
 * TryResolveDocumentFromSelection, the recursive resolver that several other paths here also feed
 * into. For drawings, where a selection often names no model, separate helpers search sheet views,
 * the browser tree and the referenced-document list for a part or assembly.
 * TryUseInputSelectionFallback reuses the last input-event target kept in
 * m_lastInputSelectionTarget while its document still responds. Most lookups are late-bound
 * through reflection, and most COM and reflection failures are swallowed, so a failed probe
 * usually yields null rather than an exception.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Inventor;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        /// <summary>
        /// Returns null for a null entity or when neither resolution path finds anything. Only
        /// COMException is caught and logged here; any other exception type thrown by the helpers
        /// reaches the caller.
        /// </summary>
        private static PropertyTargetContext ResolveSelectionEntity(object entity)
        {
            if (entity == null)
            {
                return null;
            }

            try
            {
                // PRIMARY: Try to resolve as a specific sub-component selection first.
                // When user clicks a component in the browser, the selection node is a
                // ComponentOccurrence. This gets priority so that clicking a part in an
                // assembly gets the PART's properties, not the assembly's.
                PropertyTargetContext componentTarget = TryResolveTargetContextFromSelection(entity);
                if (componentTarget != null)
                {
                    return componentTarget;
                }

                // FALLBACK: Try document-level resolution (part, assembly, drawing, or presentation)
                // When user clicks "Part1.ipt" (the file itself) or the assembly root in browser,
                // the selection node is a document object—use its document properties.
                Document d = TryResolveDocumentFromSelection(entity);
                // Document-level fallback: CreateTargetContext is called only with a non-null
                // document, and a failed lookup gives null.
                return d != null ? CreateTargetContext(d) : null;
            }
            catch (COMException ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "UserInputEvents selection entity resolution failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Offers the cached input-event target only while a drawing is the active document. With
        /// no cached target, no cached document, or any other active document type, it returns
        /// false and target stays null.
        /// </summary>
        private bool TryUseInputSelectionFallback(Document activeDocument, out PropertyTargetContext target)
        {
            target = null;
            PropertyTargetContext cachedTarget = m_lastInputSelectionTarget;
            if (cachedTarget?.Document == null || activeDocument?.DocumentType != DocumentTypeEnum.kDrawingDocumentObject)
            {
                return false;
            }

            try
            {
                // The value is discarded; the read only tests that the cached document still
                // answers a COM call. Any exception clears m_lastInputSelectionTarget, so the
                // stale target is not offered on later calls.
                _ = cachedTarget.Document.FullFileName;
            }
            catch
            {
                m_lastInputSelectionTarget = null;
                return false;
            }

            // The cached instance itself is handed out, and the cache is left in place for the
            // next call.
            target = cachedTarget;
            return true;
        }

        /// <summary>
        /// Resolves the model document referenced by a drawing's views.
        /// Tries the active sheet first, then other sheets.
        /// </summary>
        private static Document TryResolveModelDocumentFromDrawingViews(Document drawingDocument)
        {
            try
            {
                // For a document that is not a drawing, this cast throws InvalidCastException,
                // which the first catch turns into a silent null with no log entry.
                DrawingDocument idwDoc = (DrawingDocument)drawingDocument;

                // Try the active sheet first (most likely to have the relevant views).
                Sheet activeSheet = idwDoc.ActiveSheet;
                if (activeSheet != null)
                {
                    Document result = TryResolveFromSheetViews(activeSheet);
                    if (result != null) return result;
                }

                // Try other sheets.
                foreach (Sheet sheet in idwDoc.Sheets)
                {
                    // Leaves out the sheet that compares equal to the active sheet, which was
                    // already searched above. Remaining sheets are tried in collection order, and
                    // the first hit wins.
                    if (sheet != activeSheet)
                    {
                        Document result = TryResolveFromSheetViews(sheet);
                        if (result != null) return result;
                    }
                }
            }
            catch (InvalidCastException) { }
            catch (COMException ex)
            {
                // COM failures and any other exception are both logged, then control falls through
                // to the null return.
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveModelDocumentFromDrawingViews failed.", ex);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveModelDocumentFromDrawingViews failed.", ex);
            }

            return null;
        }

        /// <summary>
        /// Try to resolve the referenced model document from a sheet's drawing views.
        /// </summary>
        private static Document TryResolveFromSheetViews(Sheet sheet)
        {
            try
            {
                // The first view in collection order whose referenced document is a part or an
                // assembly wins. Views that reference other document kinds, or no document at all,
                // are skipped.
                foreach (DrawingView view in sheet.DrawingViews)
                {
                    try
                    {
                        // Each property is read by name through InvokeMember. A missing member
                        // throws MissingMethodException, and a failing COM getter throws
                        // TargetInvocationException or COMException; each of these only skips the
                        // current view.
                        object descriptor = view.GetType().InvokeMember("ReferencedDocumentDescriptor",
                            BindingFlags.GetProperty, null, view, null);
                        if (descriptor == null) continue;

                        Document result = descriptor.GetType().InvokeMember("ReferencedDocument",
                            BindingFlags.GetProperty, null, descriptor, null) as Document;
                        if (result != null)
                        {
                            DocumentTypeEnum docType = result.DocumentType;
                            if (docType == DocumentTypeEnum.kPartDocumentObject ||
                                docType == DocumentTypeEnum.kAssemblyDocumentObject)
                            {
                                PropertyToolsLog.Write("PropertyPanelManager",
                                    $"TryResolveFromSheetViews: resolved view '{view.Name}' to '{result.DisplayName}'.");
                                return result;
                            }
                        }
                    }
                    catch (MissingMethodException) { }
                    catch (TargetInvocationException) { }
                    catch (COMException) { }
                }
            }
            catch (Exception ex)
            {
                // A failure while enumerating DrawingViews itself, or any per-view exception of
                // another type, ends the scan. It is logged and the method returns null.
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveFromSheetViews failed.", ex);
            }

            return null;
        }

        /// <summary>
        /// Try to resolve the model document from the drawing document's browser selection.
        /// Uses reflection to access the browser object model without add-in callbacks.
        /// </summary>
        private static Document TryResolveFromDrawingBrowser(Document drawingDocument)
        {
            try
            {
                // Walks BrowserPanes, then ActivePane, then TopNode, and returns null as soon as
                // any step yields null. Only the active pane is searched.
                object browserPanes = drawingDocument.GetType().InvokeMember("BrowserPanes",
                    BindingFlags.GetProperty, null, drawingDocument, null);
                if (browserPanes == null) return null;

                object activePane = browserPanes.GetType().InvokeMember("ActivePane",
                    BindingFlags.GetProperty, null, browserPanes, null);
                if (activePane == null) return null;

                object topNode = activePane.GetType().InvokeMember("TopNode",
                    BindingFlags.GetProperty, null, activePane, null);
                if (topNode == null) return null;

                // Recursively search for a selected browser node that resolves to a model document.
                return TryFindSelectedDocumentInBrowserNodes(topNode);
            }
            catch (MissingMethodException)
            {
                // Missing members and failing getters end quietly without logging; every other
                // exception is logged.
                return null;
            }
            catch (TargetInvocationException)
            {
                return null;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveFromDrawingBrowser failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Recursively search browser nodes for a selected node that resolves to a model document.
        /// </summary>
        private static Document TryFindSelectedDocumentInBrowserNodes(object parentNode, int depth = 0)
        {
            // The top node's children are scanned at depth 0, so at most 21 levels below the top
            // node are searched. Anything deeper is ignored and returns null.
            if (depth > 20 || parentNode == null) return null;

            try
            {
                object children = parentNode.GetType().InvokeMember("BrowserNodes",
                    BindingFlags.GetProperty, null, parentNode, null);
                if (children == null) return null;

                // Count arrives as an object and is converted. The browser collection is indexed
                // from 1 to Count, so an empty collection skips the loop.
                int count = Convert.ToInt32(children.GetType().InvokeMember("Count",
                    BindingFlags.GetProperty, null, children, null));

                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        // Both GetProperty and InvokeMethod are passed, so Item resolves whether
                        // the COM type exposes it as an indexed property or as a method.
                        object child = children.GetType().InvokeMember("Item",
                            BindingFlags.GetProperty | BindingFlags.InvokeMethod, null, children, new object[] { i });
                        if (child == null) continue;

                        bool isSelected = false;
                        try
                        {
                            // If Selected cannot be read, the continue skips the rest of this
                            // iteration, so that node is neither resolved nor recursed into.
                            isSelected = Convert.ToBoolean(child.GetType().InvokeMember("Selected",
                                BindingFlags.GetProperty, null, child, null));
                        }
                        catch { continue; }

                        // The search is depth-first in browser order. A selected node is tested
                        // before its children, and the first selected node whose NativeObject
                        // resolves to any document ends the whole search.
                        if (isSelected)
                        {
                            // Found a selected browser node - try to resolve its native object.
                            try
                            {
                                object nativeObj = child.GetType().InvokeMember("NativeObject",
                                    BindingFlags.GetProperty, null, child, null);
                                if (nativeObj != null)
                                {
                                    PropertyToolsLog.Write("PropertyPanelManager",
                                        "TryFindSelectedDocumentInBrowserNodes: selected node nativeObject type=" +
                                        nativeObj.GetType().Name);

                                    // A selected node that yields no document does not stop the
                                    // walk; it goes on into that node's children and then to its
                                    // siblings.
                                    Document doc = TryResolveDocumentFromSelection(nativeObj);
                                    if (doc != null) return doc;
                                }
                            }
                            catch (MissingMethodException) { }
                            catch (TargetInvocationException) { }
                            catch (COMException) { }
                        }

                        // Recurse into expanded child nodes.
                        bool isExpanded = true;
                        // isExpanded defaults to true, so a node whose Expanded state cannot be
                        // read is still searched. A node reported as collapsed has its whole
                        // subtree skipped, even if selected nodes lie inside it.
                        try
                        {
                            isExpanded = Convert.ToBoolean(child.GetType().InvokeMember("Expanded",
                                BindingFlags.GetProperty, null, child, null));
                        }
                        catch { }
                        if (isExpanded)
                        {
                            Document found = TryFindSelectedDocumentInBrowserNodes(child, depth + 1);
                            if (found != null) return found;
                        }
                    }
                    catch { }
                }
            }
            catch (MissingMethodException) { }
            catch (TargetInvocationException) { }
            catch (COMException) { }

            return null;
        }

        /// <summary>
        /// When SelectSet is 0 (browser-only selection), resolve the model document from the
        /// drawing's referenced document list. This handles cases where the model part is
        /// currently selected in the browser tree of the drawing document.
        /// </summary>
        private static Document TryResolveSelectedFromDrawing(Document drawingDocument)
        {
            // Picks among the drawing's referenced documents. The first part or assembly with a
            // non-empty SelectSet wins; otherwise the first part or assembly in the list is
            // returned. Example: for [presentation, PartA with nothing selected, AssemblyB with
            // one selected item], the presentation is skipped, fallback becomes PartA, and the
            // result comes from AssemblyB.
            try
            {
                Document selected = null;
                Document fallback = null;

                object refDocs = drawingDocument.GetType().InvokeMember("ReferencedDocuments",
                    BindingFlags.GetProperty, null, drawingDocument, null);
                if (refDocs == null) return null;

                int count = Convert.ToInt32(refDocs.GetType().InvokeMember("Count",
                    BindingFlags.GetProperty, null, refDocs, null));
                for (int i = 1; i <= count; i++)
                {
                    Document doc = refDocs.GetType().InvokeMember("Item",
                        BindingFlags.GetProperty | BindingFlags.InvokeMethod, null, refDocs, new object[] { i }) as Document;
                    if (doc == null) continue;

                    DocumentTypeEnum docType = doc.DocumentType;
                    if (docType != DocumentTypeEnum.kAssemblyDocumentObject &&
                        docType != DocumentTypeEnum.kPartDocumentObject)
                    {
                        continue;
                    }

                    // Only the first qualifying document is kept, so the fallback follows the
                    // order of ReferencedDocuments.
                    if (fallback == null) fallback = doc;

                    try
                    {
                        // If reading a document's SelectSet fails, the exception is swallowed, and
                        // that document can still serve as the fallback.
                        SelectSet selSet = doc.SelectSet;
                        if (selSet != null && selSet.Count >= 1)
                        {
                            // Also try to check if this doc resolves via component properties.
                            Document resolved = TryResolveDocumentFromSelection(selSet[1]) ?? doc;
                            // If this looks like it could be the "active" model, prefer it.
                            if (selected == null)
                            {
                                // The first selected item is resolved, and the referencing
                                // document stands in when it yields nothing. Once set, selected is
                                // never replaced by a later document.
                                selected = resolved;
                            }
                        }
                    }
                    catch { }
                }

                // Null only when the drawing references no part or assembly.
                return selected ?? fallback;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "TryResolveSelectedFromDrawing failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Resolve a Document from a variety of raw Inventor selection objects.
        /// </summary>
        private static Document TryResolveDocumentFromSelection(object selectedItem, int depth = 0)
        {
            // The original call runs at depth 0, and each recursive hop adds one, so chains of up
            // to ten nested hops are followed. The cap also ends cycles of objects that point back
            // to each other.
            if (depth > 10 || selectedItem == null)
            {
                return null;
            }

            // --- Direct cast attempts (common patterns) ---

            // Direct document cast.
            if (selectedItem is Document directDoc)
            {
                return directDoc;
            }

            // Definition casts.
            try
            {
                // These return whatever the cast gives, null included. A definition whose Document
                // is not a Document therefore ends the search with null.
                if (selectedItem is PartComponentDefinition partDef) return partDef.Document as Document;
                if (selectedItem is AssemblyComponentDefinition assemblyDef) return assemblyDef.Document as Document;
                
                // A missing member or failing getter here falls through silently to the next
                // probes.
                var docProp = selectedItem.GetType().InvokeMember("Document",
                    BindingFlags.GetProperty, null, selectedItem, null);
                if (docProp is Document d) return d;
            }
            catch { }

            // Native/Occurrence properties.
            foreach (string propName in new[] { "NativeOccurrence", "NativeObject" })
            {
                try
                {
                    // The identity check stops an object that returns itself from recursing at
                    // once. A null or unresolved result moves on to the next property name.
                    object nativeObj = selectedItem.GetType().InvokeMember(propName,
                        BindingFlags.GetProperty, null, selectedItem, null);
                    if (nativeObj != null && nativeObj != selectedItem)
                    {
                        Document result = TryResolveDocumentFromSelection(nativeObj, depth + 1);
                        if (result != null) return result;
                    }
                }
                catch { }
            }

            // The as-cast turns values that are not documents into null, so probing continues with
            // the next name.
            foreach (string propName in new[] { "Document", "ModelDocument", "ReferencedDocument" })
            {
                try
                {
                    var doc = selectedItem.GetType().InvokeMember(propName,
                        BindingFlags.GetProperty, null, selectedItem, null) as Document;
                    if (doc != null) return doc;
                }
                catch { }
            }

            // A drawing view resolves to whatever document its descriptor references, of any type.
            // A null descriptor returns null and ends the search.
            if (selectedItem is DrawingView drawingView)
            {
                var docDesc = drawingView.ReferencedDocumentDescriptor;
                return docDesc?.ReferencedDocument as Document;
            }

            if (selectedItem is DrawingCurveSegment dcs)
            {
                // A curve segment defers to its Parent, which the next branch handles on the
                // recursive call when it is a DrawingCurve.
                return TryResolveDocumentFromSelection(dcs.Parent, depth + 1);
            }

            if (selectedItem is DrawingCurve curve)
            {
                try
                {
                    // When ModelGeometry is null or its getter throws, control falls through to
                    // the generic probes below.
                    if (curve.ModelGeometry != null)
                    {
                        return TryResolveDocumentFromSelection(curve.ModelGeometry, depth + 1);
                    }
                }
                catch { }
            }

            // The occurrence is resolved through its Definition by GetDocumentFromOccurrence, and
            // that result is returned even when it is null.
            if (selectedItem is ComponentOccurrence selectedOcc) return GetDocumentFromOccurrence(selectedOcc);

            // --- Fall through to generic reflection-based resolution ---

            try
            {
                // Only a resolved ComponentDefinition ends the search; otherwise probing
                // continues.
                object def = selectedItem.GetType().InvokeMember("ComponentDefinition",
                    BindingFlags.GetProperty, null, selectedItem, null);
                if (def != null && def != selectedItem)
                {
                    Document result = TryResolveDocumentFromSelection(def, depth + 1);
                    if (result != null) return result;
                }
            }
            catch { }

            try
            {
                // An occurrence container resolves directly. Any other non-null container is
                // recursed into, and its result is returned even when null, so the later probes
                // are not tried for this item.
                object containingOcc = selectedItem.GetType().InvokeMember("ContainingOccurrence",
                    BindingFlags.GetProperty, null, selectedItem, null);
                if (containingOcc is ComponentOccurrence coOcc)
                    return GetDocumentFromOccurrence(coOcc);
                if (containingOcc != null)
                    return TryResolveDocumentFromSelection(containingOcc, depth + 1);
            }
            catch { }

            foreach (string propName in new[] { "Occurrence", "ComponentOccurrence" })
            {
                try
                {
                    object occ = selectedItem.GetType().InvokeMember(propName,
                        BindingFlags.GetProperty, null, selectedItem, null);
                    // The first name yielding a non-null value other than the item itself ends the
                    // search, even with a null result. A value equal to the item moves on to the
                    // next name.
                    if (occ is ComponentOccurrence o) return GetDocumentFromOccurrence(o);
                    if (occ != null && occ != selectedItem)
                        return TryResolveDocumentFromSelection(occ, depth + 1);
                }
                catch { }
            }

            try
            {
                object definition = selectedItem.GetType().InvokeMember("Definition",
                    BindingFlags.GetProperty, null, selectedItem, null);
                // A non-null Definition returns its recursive result directly, null included, so
                // Parent is then not tried.
                if (definition != null && definition != selectedItem)
                    return TryResolveDocumentFromSelection(definition, depth + 1);
            }
            catch { }

            try
            {
                // Parent is the last probe. Walking up Parent links lets a nested object reach an
                // ancestor that one of the earlier probes can resolve, within the depth cap.
                object parent = selectedItem.GetType().InvokeMember("Parent",
                    BindingFlags.GetProperty, null, selectedItem, null);
                if (parent != null && parent != selectedItem)
                {
                    Document result = TryResolveDocumentFromSelection(parent, depth + 1);
                    if (result != null) return result;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Describes a COM object for diagnostic logging: runtime type, interface matches, common properties.
        /// </summary>
        private static string DescribeComObject(object item)
        {
            // Builds one "; "-separated diagnostic line. Each piece is gathered in its own try
            // block, so a failing probe only drops that piece.
            if (item == null) return "(null)";
            var parts = new System.Collections.Generic.List<string>();

            try { parts.Add("runtimeType=" + item.GetType().FullName); } catch { }

            foreach (string propName in new[] { "Type", "ObjectType" })
            {
                try
                {
                    object val = item.GetType().InvokeMember(propName,
                        BindingFlags.GetProperty, null, item, null);
                    if (val != null)
                    {
                        // Enum values appear with both name and integer, as Type=Name(n). Any
                        // value that is not an enum prints "?" for the number.
                        string numeric = val is Enum
                            ? Convert.ToInt32(val).ToString(System.Globalization.CultureInfo.InvariantCulture)
                            : "?";
                        parts.Add($"{propName}={val}({numeric})");
                    }
                }
                catch { }
            }

            // Each tuple pairs a label with a runtime type test against an interop interface. The
            // matches entry lists the labels of passing tests in this order.
            var probes = new[]
            {
                ("GenericObject", item is Inventor.GenericObject),
                ("DrawingCurveSegment", item is Inventor.DrawingCurveSegment),
                ("DrawingCurve", item is Inventor.DrawingCurve),
                ("DrawingView", item is Inventor.DrawingView),
                ("ComponentOccurrence", item is Inventor.ComponentOccurrence),
                ("ComponentDefinition", item is Inventor.ComponentDefinition),
                ("PartComponentDefinition", item is Inventor.PartComponentDefinition),
                ("AssemblyComponentDefinition", item is Inventor.AssemblyComponentDefinition),
                ("SurfaceBody", item is Inventor.SurfaceBody),
                ("Edge", item is Inventor.Edge),
                ("Face", item is Inventor.Face),
                ("Vertex", item is Inventor.Vertex),
                ("Document", item is Inventor.Document),
                ("Sketch", item is Inventor.Sketch),
                ("Sketch3D", item is Inventor.Sketch3D),
                ("SketchEntity", item is Inventor.SketchEntity),
                ("SketchLine", item is Inventor.SketchLine),
                ("ModelAnnotation", item is Inventor.ModelAnnotation),
                ("DrawingNote", item is Inventor.DrawingNote),
                ("DrawingDimension", item is Inventor.DrawingDimension),
                ("Centermark", item is Inventor.Centermark),
                ("Centerline", item is Inventor.Centerline),
                ("Balloon", item is Inventor.Balloon),
                ("PartsList", item is Inventor.PartsList),
                ("Sheet", item is Inventor.Sheet),
                ("WorkPoint", item is Inventor.WorkPoint),
                ("WorkAxis", item is Inventor.WorkAxis),
                ("WorkPlane", item is Inventor.WorkPlane),
            };
            parts.Add("matches=[" + string.Join(",", probes.Where(p => p.Item2).Select(p => p.Item1)) + "]");

            try
            {
                // Scans every interface in the Inventor namespace of the interop assembly that
                // defines Document. It lists the first 12 that the object implements, in GetTypes
                // order, and omits the entry when there are none.
                var typeAssembly = typeof(Inventor.Document).Assembly;
                var ifaceNames = new System.Collections.Generic.List<string>();
                foreach (var iface in typeAssembly.GetTypes())
                {
                    if (!iface.IsInterface || iface.Namespace != "Inventor") continue;
                    try
                    {
                        if (iface.IsInstanceOfType(item))
                        {
                            ifaceNames.Add(iface.Name);
                            if (ifaceNames.Count >= 12) break;
                        }
                    }
                    catch { }
                }
                if (ifaceNames.Count > 0)
                {
                    parts.Add("ifaceMatches=[" + string.Join(",", ifaceNames) + "]");
                }
            }
            catch { }

            try
            {
                // The class name reported by TypeDescriptor is added only when it is non-empty.
                string comClass = System.ComponentModel.TypeDescriptor.GetClassName(item);
                if (!string.IsNullOrEmpty(comClass))
                {
                    parts.Add("comClass=" + comClass);
                }
            }
            catch { }

            try
            {
                var propNames = new System.Collections.Generic.List<string>();
                // Lists at most 15 property names, in the order TypeDescriptor returns them.
                foreach (System.ComponentModel.PropertyDescriptor pd in System.ComponentModel.TypeDescriptor.GetProperties(item))
                {
                    propNames.Add(pd.Name);
                    if (propNames.Count >= 15) break;
                }
                if (propNames.Count > 0)
                {
                    parts.Add("props=[" + string.Join(",", propNames) + "]");
                }
            }
            catch { }

            return string.Join("; ", parts);
        }

        /// <summary>
        /// Resolves the occurrence's Definition with a fresh depth count starting at zero. An
        /// exception while reading it gives null.
        /// </summary>
        private static Document GetDocumentFromOccurrence(ComponentOccurrence occ)
        {
            if (occ == null) return null;
            try { return TryResolveDocumentFromSelection(occ.Definition); } catch { }
            return null;
        }

        /// <summary>
        /// Checks if the given occurrence is a "virtual" component—one that does not
        /// correspond to an actual document on disk.
        /// </summary>
        private static bool IsVirtualOccurrence(ComponentOccurrence occ)
        {
            // Null, or any exception while reading Definition, counts as not virtual.
            if (occ == null) return false;
            try
            {
                return occ.Definition is VirtualComponentDefinition;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Gets the VirtualComponentDefinition from a ComponentOccurrence,
        /// or null if the occurrence is not virtual.
        /// </summary>
        private static VirtualComponentDefinition TryGetVirtualDefinition(ComponentOccurrence occ)
        {
            // The as-cast gives null both for non-virtual definitions and when the read throws.
            if (occ == null) return null;
            try
            {
                return occ.Definition as VirtualComponentDefinition;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds a virtual target context that uses the parent assembly's document
        /// for property resolution while maintaining virtual-specific metadata.
        /// </summary>
        private static PropertyTargetContext CreateVirtualTargetContext(
            ComponentOccurrence occ,
            Document parentAssembly,
            VirtualComponentDefinition virtualDefinition)
        {
            // The name falls back from the definition's DisplayName to the occurrence Name from
            // TryReadStringProperty, then to "Virtual". Example: "Spacer:1" gives display
            // "Spacer:1 (virtual)" and key "Virtual|Parent=" plus the parent's document key plus
            // "|Occurrence=Spacer:1". Two virtual occurrences with the same name under one parent
            // therefore share a key.
            string occName = virtualDefinition.DisplayName ?? TryReadStringProperty(occ, "Name") ?? "Virtual";
            string displayName = occName + " (virtual)";
            string entityKey = "Virtual|Parent=" + GetDocumentKey(parentAssembly) + "|Occurrence=" + occName;

            // Passes the document that holds the virtual definition, ModelStateInfo.None, true in
            // the sixth position, and the definition. The ordinary path in
            // TryResolveTargetContextFromSelection passes false and null in those two places.
            return new PropertyTargetContext(
                parentAssembly,
                displayName,
                true,
                entityKey,
                ModelStateInfo.None,
                true,
                virtualDefinition);
        }

        private static PropertyTargetContext TryResolveTargetContextFromSelection(object selectedItem)
        {
            // Without an occurrence this returns null, and ResolveSelectionEntity then falls back
            // to document-level resolution.
            ComponentOccurrence occ = TryResolveOccurrenceFromSelection(selectedItem, 0);
            if (occ == null) return null;

            // Check if this is a virtual component.  Virtual components don't have
            // a backing document on disk.
            // We resolve against the ASSEMBLY document instead (which holds the part),
            // but mark the target context as virtual.
            VirtualComponentDefinition vDef = TryGetVirtualDefinition(occ);
            // Virtual definitions are checked first. If the definition's Document does not cast to
            // Document, the occurrence is treated like an ordinary one below.
            if (vDef != null)
            {
                var virtualDoc = vDef.Document as Document;
                if (virtualDoc != null)
                {
                    return CreateVirtualTargetContext(occ, virtualDoc, vDef);
                }
            }

            Document doc = GetDocumentFromOccurrence(occ);
            if (doc == null) return null;

            // The detected model state goes into the selection key, into BuildTargetKey together
            // with the document, and onto the context itself.
            ModelStateInfo modelState = DetectOccurrenceModelStateInfo(occ, doc);
            string selectionKey = BuildOccurrenceSelectionKey(occ, modelState);
            return new PropertyTargetContext(
                doc,
                GetDocumentDisplayName(doc),
                true,
                BuildTargetKey(doc, modelState, selectionKey),
                modelState,
                false,
                null);
        }
    }
}
