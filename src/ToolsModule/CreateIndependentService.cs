/*
 * Copies a first-level component of an Inventor assembly to a new file and switches its
 * occurrences over to the copy. Helpers first find or pick the occurrence. They then propose a
 * target path in one of three ways: by incrementing trailing digits in the name, through
 * Inventor's save dialog, or from a Vault file number. CreateIndependent validates the request,
 * saves the model copy, replaces the chosen occurrences, optionally copies same-named .idw/.dwg
 * drawings and repoints their views, and then updates the assembly. Vault is reached only through
 * reflection, by searching loaded assemblies and the Vault add-in for a connection and calling its
 * services by method name. The class keeps no state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Inventor;
using Application = Inventor.Application;
using Environment = System.Environment;
using FileDialog = Inventor.FileDialog;

namespace ToolsModule;

internal static class CreateIndependentService
{
    /// <summary>
    /// Sent as the only element of the string array passed to the Vault GenerateFileNumber call;
    /// its content is passed through unchanged.
    /// </summary>
    internal const string VaultNumberPlaceholder = "******";

    /// <summary>
    /// True when exactly one object is selected and it is an occurrence at any depth; unlike
    /// TryGetPreselectedFirstLevelOccurrence it does not check the level. SelectSet is 1-based, and
    /// any COM failure while reading it counts as no preselection.
    /// </summary>
    internal static bool HasPreselectedOccurrence(AssemblyDocument assemblyDocument)
    {
        ArgumentNullException.ThrowIfNull(assemblyDocument);

        try
        {
            return assemblyDocument.SelectSet.Count == 1
                && assemblyDocument.SelectSet[1] is ComponentOccurrence;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same check as HasPreselectedOccurrence plus IsFirstLevelOccurrence; returns null for no
    /// selection, several selected objects, a non-occurrence, a nested occurrence, or any failure
    /// while reading the selection.
    /// </summary>
    internal static ComponentOccurrence? TryGetPreselectedFirstLevelOccurrence(AssemblyDocument assemblyDocument)
    {
        ArgumentNullException.ThrowIfNull(assemblyDocument);

        try
        {
            if (assemblyDocument.SelectSet.Count != 1)
                return null;

            if (assemblyDocument.SelectSet[1] is not ComponentOccurrence occurrence)
                return null;

            return IsFirstLevelOccurrence(assemblyDocument, occurrence)
                ? occurrence
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lets the user pick an occurrence with the occurrence filter and accepts it only if it sits
    /// directly in this assembly. A failed pick returns null silently, while a nested pick shows a
    /// message before returning null, so the result alone does not tell the two apart.
    /// </summary>
    internal static ComponentOccurrence? PickFirstLevelOccurrence(Application invApp,
                                                                 AssemblyDocument assemblyDocument,
                                                                 string prompt)
    {
        ArgumentNullException.ThrowIfNull(invApp);
        ArgumentNullException.ThrowIfNull(assemblyDocument);

        object pickedObject;

        try
        {
            // Clearing first means the selection set holds nothing else while the pick runs; any
            // exception from clearing or picking yields null.
            assemblyDocument.SelectSet.Clear();
            pickedObject = invApp.CommandManager.Pick(SelectionFilterEnum.kAssemblyOccurrenceFilter, prompt);
        }
        catch
        {
            return null;
        }

        if (pickedObject is not ComponentOccurrence pickedOccurrence)
            return null;

        if (!IsFirstLevelOccurrence(assemblyDocument, pickedOccurrence))
        {
            MessageBox.Show("Only first-level assembly components can be selected.",
                            "Create independent",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
            return null;
        }

        return pickedOccurrence;
    }

    /// <summary>
    /// Makes the occurrence the only selected object; failures are swallowed, so a caller gets no
    /// signal if the selection did not take.
    /// </summary>
    internal static void SelectOccurrence(AssemblyDocument assemblyDocument, ComponentOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(assemblyDocument);
        ArgumentNullException.ThrowIfNull(occurrence);

        try
        {
            assemblyDocument.SelectSet.Clear();
            assemblyDocument.SelectSet.Select(occurrence);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resolves the file behind an occurrence through its definition's document. Throws
    /// InvalidOperationException when the definition has no Document or the document has never been
    /// saved (blank FullFileName), so later path arithmetic always works on a real path.
    /// </summary>
    internal static string GetOccurrenceFileName(ComponentOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(occurrence);

        var document = occurrence.Definition.Document as Document
                       ?? throw new InvalidOperationException("The selected component document could not be resolved.");

        var fileName = document.FullFileName;
        if (string.IsNullOrWhiteSpace(fileName))
            throw new InvalidOperationException("The selected component must be saved before it can be copied.");

        return fileName;
    }

    /// <summary>
    /// Folder of the occurrence's file, e.g. C:\Parts\Bracket.ipt gives C:\Parts; a null or blank
    /// directory, as GetDirectoryName returns for a root path, falls back to the user's Documents
    /// folder. Exceptions from GetOccurrenceFileName propagate.
    /// </summary>
    internal static string GetComponentFolder(ComponentOccurrence occurrence)
    {
        var filePath = GetOccurrenceFileName(occurrence);
        var folder = Path.GetDirectoryName(filePath);
        return string.IsNullOrWhiteSpace(folder)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : folder;
    }

    /// <summary>
    /// Same fallback as GetComponentFolder but taken from the assembly's own path, so an assembly
    /// whose FullFileName has no directory part yields the Documents folder.
    /// </summary>
    internal static string GetAssemblyFolder(AssemblyDocument assemblyDocument)
    {
        ArgumentNullException.ThrowIfNull(assemblyDocument);

        var folder = Path.GetDirectoryName(assemblyDocument.FullFileName);
        return string.IsNullOrWhiteSpace(folder)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : folder;
    }

    /// <summary>
    /// Proposes a new base name by incrementing the trailing digit run while keeping its width.
    /// Bracket007 splits into Bracket and 007, and 7+1=8 padded to three places gives Bracket008.
    /// Part99 gives Part100 because padding never shortens. A name with no trailing digits, or with
    /// digits too long for a long, gets an underscore, e.g. Plate gives Plate_. An all-digit name
    /// such as 123 has an empty prefix and becomes 124.
    /// </summary>
    internal static string GetSuggestedFileNameWithoutExtension(string originalFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(originalFilePath);

        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(originalFilePath);
        // GetFileNameWithoutExtension returns empty for a path like C:\A\.ipt, so a fixed base
        // name keeps the result non-empty.
        if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
            fileNameWithoutExtension = "Component";

        var index = fileNameWithoutExtension.Length;
        // Walks left from the end while characters are digits; index stops at the start of the
        // trailing digit run, or stays at Length when the name ends in a non-digit.
        while (index > 0 && char.IsDigit(fileNameWithoutExtension[index - 1]))
            index--;

        if (index >= fileNameWithoutExtension.Length)
            return fileNameWithoutExtension + "_";

        var prefix = fileNameWithoutExtension[..index];
        var digits = fileNameWithoutExtension[index..];
        if (!long.TryParse(digits, out var number))
            return fileNameWithoutExtension + "_";

        var nextNumber = (number + 1).ToString().PadLeft(digits.Length, '0');
        return prefix + nextNumber;
    }

    /// <summary>
    /// Builds folder\name plus the original extension in lower case. Returns null when any input is
    /// blank, the original is not an .ipt or .iam file, or the trimmed name contains a character
    /// that is invalid in file names. Example: C:\A\Bracket.IPT with folder D:\New and name '
    /// Bracket008 ' gives D:\New\Bracket008.ipt. Path separators count as invalid, so the name
    /// cannot point into a subfolder.
    /// </summary>
    internal static string? BuildNewFilePath(string originalFilePath, string folder, string fileNameWithoutExtension)
    {
        if (string.IsNullOrWhiteSpace(originalFilePath)
            || string.IsNullOrWhiteSpace(folder)
            || string.IsNullOrWhiteSpace(fileNameWithoutExtension))
        {
            return null;
        }

        var extension = Path.GetExtension(originalFilePath);
        if (!IsInventorModelExtension(extension))
            return null;

        // Trimming happens before the invalid-character scan, so surrounding spaces are dropped
        // rather than rejected; the folder is trimmed too.
        var cleanName = fileNameWithoutExtension.Trim();
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            if (cleanName.Contains(invalidChar, StringComparison.Ordinal))
                return null;
        }

        return Path.Combine(folder.Trim(), cleanName + extension.ToLowerInvariant());
    }

    /// <summary>
    /// Shows Inventor's save dialog preset with a suggested path and returns the chosen path, or
    /// null when the user cancels or leaves the name empty. Throws for non-model originals and when
    /// Inventor returns no dialog object. The suggestion comes from BuildNewFilePath when the
    /// folder and name are usable; otherwise it is the incremented name placed in the folder if
    /// that folder exists, or else in Documents.
    /// </summary>
    internal static string? ShowSaveCopyAsDialog(Application invApp,
                                                 string originalFilePath,
                                                 string folder,
                                                 string fileNameWithoutExtension)
    {
        ArgumentNullException.ThrowIfNull(invApp);
        ArgumentException.ThrowIfNullOrWhiteSpace(originalFilePath);

        // Lower-cased here and reused for the filter, the fallback suggestion and the final
        // extension check.
        var extension = Path.GetExtension(originalFilePath).ToLowerInvariant();
        if (!IsInventorModelExtension(extension))
            throw new InvalidOperationException("Only Inventor part and assembly files can be copied.");

        var suggestedPath = BuildNewFilePath(originalFilePath, folder, fileNameWithoutExtension)
                            ?? Path.Combine(GetExistingFolderOrDocuments(folder),
                                            GetSuggestedFileNameWithoutExtension(originalFilePath) + extension);

        // CreateFileDialog hands the dialog back through an out parameter; a null dialog becomes
        // an exception, so a null return from this method always means the user cancelled or gave
        // no name.
        invApp.CreateFileDialog(out FileDialog? fileDialog);
        if (fileDialog is null)
            throw new InvalidOperationException("Inventor could not create a file dialog.");

        fileDialog.DialogTitle = "Create independent - Save Copy As";
        // Only .iam and .ipt pass the check above, so anything that is not .iam is treated as a
        // part.
        fileDialog.Filter = extension == ".iam"
            ? "Inventor Assemblies (*.iam)|*.iam"
            : "Inventor Parts (*.ipt)|*.ipt";
        // Uses the suggested path's folder only if it exists, else Documents, so a suggestion into
        // a folder not yet created still opens the dialog in a valid place.
        fileDialog.InitialDirectory = GetExistingFolderOrDocuments(Path.GetDirectoryName(suggestedPath));
        fileDialog.FileName = suggestedPath;
        // With CancelError set, cancelling raises an exception instead of returning normally, and
        // the catch below turns that into null.
        fileDialog.CancelError = true;

        try
        {
            fileDialog.ShowSave();
        }
        catch
        {
            return null;
        }

        var selectedFilePath = fileDialog.FileName;
        if (string.IsNullOrWhiteSpace(selectedFilePath))
            return null;

        // Appends the required extension when the chosen name lacks it; a different extension is
        // kept with the required one added after it, e.g. Copy1.iam chosen for a part becomes
        // Copy1.iam.ipt.
        if (!string.Equals(Path.GetExtension(selectedFilePath), extension, StringComparison.OrdinalIgnoreCase))
            selectedFilePath += extension;

        return selectedFilePath;
    }

    /// <summary>
    /// Reports whether a Vault connection with document and numbering services can be found right
    /// now. Each call reruns the full discovery in TryGetVaultContext, including the assembly scan
    /// when the earlier strategies fail. A null application or any exception gives false.
    /// </summary>
    internal static bool IsVaultNumberingAvailable(Application invApp)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(invApp);

            return TryGetVaultContext(invApp) != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns all Vault file numbering schemes that are currently activated.
    /// The list is sorted with the default scheme first.
    /// </summary>
    internal static IReadOnlyList<VaultScheme> GetAvailableVaultSchemes(Application invApp,
                                                                         Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(invApp);

        // Any failure, including a missing Vault context, is logged and returned as an empty list,
        // so without the log an empty Vault looks the same as an error.
        try
        {
            log?.Invoke("[VaultSchemes] Starting scheme discovery...");

            var context = TryGetVaultContext(invApp, log);
            if (context is null)
            {
                log?.Invoke("[VaultSchemes] No Vault context found — not connected or add-in not active.");
                return Array.Empty<VaultScheme>();
            }

            log?.Invoke($"[VaultSchemes] Got context. NumberingService type: {context.NumberingService.GetType().FullName}");

            // The scheme list is read from the numbering service fresh on every call.
            return GetSchemesFromNumberingService(context.NumberingService, log);
        }
        catch (Exception ex)
        {
            log?.Invoke($"[VaultSchemes] Exception during scheme discovery: {ex}");
            return Array.Empty<VaultScheme>();
        }
    }


    /// <summary>
    /// Resolves a Vault-managed file path for the given folder.
    /// When <paramref name="schemeId"/> is -1, the active default Vault file
    /// numbering scheme is used automatically.
    /// When a positive ID is provided, that specific scheme overrides the default.
    /// </summary>
    internal static string? ResolveVaultNumberedFilePath(Application invApp,
                                                         string originalFilePath,
                                                         string folder,
                                                         long schemeId = -1L,
                                                         Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(invApp);
        ArgumentException.ThrowIfNullOrWhiteSpace(originalFilePath);

        // A missing Vault context throws here rather than returning null. Null from this method
        // comes only from BuildNewFilePath rejecting its inputs, e.g. a generated number
        // containing a character that is invalid in file names.
        var context = TryGetVaultContext(invApp, log);
        if (context is null)
            throw new InvalidOperationException("Vault numbering is not available. Sign in to Vault and try again, or clear the Vault numbering option.");


        // If no specific scheme was requested, fall back to the active default
        if (schemeId < 0)
        {
            var schemes = GetSchemesFromNumberingService(context.NumberingService, log);
            // Schemes arrive sorted default first; when none is flagged as default, the
            // alphabetically first activated scheme is used.
            var defaultScheme = schemes.FirstOrDefault(s => s.IsDefault) ?? schemes.FirstOrDefault();
            if (defaultScheme is null)
                throw new InvalidOperationException("No activated Vault file numbering scheme found. Activate a numbering scheme in Vault first.");

            schemeId = defaultScheme.Id;
        }

        log?.Invoke($"[VaultNumber] Calling GenerateFileNumber with schemeId={schemeId}");
        var newNumber = GenerateFileNumber(context.DocumentService, schemeId, log);
        // GenerateFileNumber reports every failure as an empty string, which becomes this
        // exception.
        if (string.IsNullOrWhiteSpace(newNumber))
            throw new InvalidOperationException("Vault did not return a file number.");

        log?.Invoke($"[VaultNumber] Generated number: '{newNumber}'");

        // The number becomes the file name in the given folder with the original extension, e.g.
        // number 100234 for C:\A\Bracket.ipt and folder D:\New gives D:\New\100234.ipt.
        return BuildNewFilePath(originalFilePath, folder, newNumber);
    }

    /// <summary>
    /// Calls the two-parameter overload of <c>GenerateFileNumber(long, string[])</c>
    /// using the supplied scheme ID directly.
    /// </summary>
    private static string GenerateFileNumber(object documentService, long schemeId, Action<string>? log = null)
    {
        // Takes the first public method with that name and two parameters in reflection's listing
        // order. The second argument is a one-element string array, so if that overload takes
        // something else the invoke fails and an empty string is returned.
        var method = documentService.GetType().GetMethods()
            .FirstOrDefault(m => m.Name == "GenerateFileNumber" && m.GetParameters().Length == 2);

        if (method is null)
        {
            log?.Invoke("[VaultNumber] GenerateFileNumber(2-param) method not found on DocumentService.");
            return string.Empty;
        }

        var param0Type = method.GetParameters()[0].ParameterType;
        // Invoke will not narrow a boxed long to int, so the ID is cast to int when the parameter
        // is declared int and otherwise stays long.
        object schemeArg = param0Type == typeof(int) ? (object)(int)schemeId : schemeId;

        log?.Invoke($"[VaultNumber] GenerateFileNumber param[0] type: {param0Type.Name}, arg value: {schemeArg}");

        try
        {
            var result = method.Invoke(documentService, new object?[] { schemeArg, new[] { VaultNumberPlaceholder } });
            log?.Invoke($"[VaultNumber] GenerateFileNumber returned: '{result}'");
            // A non-string result, including null, becomes empty. Exceptions thrown inside the
            // service arrive wrapped in TargetInvocationException, which is why the inner message
            // is logged.
            return result as string ?? string.Empty;
        }
        catch (Exception ex)
        {
            log?.Invoke($"[VaultNumber] GenerateFileNumber invoke exception: {ex.InnerException?.Message ?? ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Lists every top-level occurrence whose file path equals the given occurrence's path,
    /// ignoring case; a top-level given occurrence matches itself and is included. Nested
    /// occurrences of the same file are not visited. Occurrences whose file cannot be resolved
    /// throw in GetOccurrenceFileName and are skipped, but the given occurrence must resolve or the
    /// exception propagates.
    /// </summary>
    internal static IReadOnlyList<ComponentOccurrence> FindSameFileFirstLevelOccurrences(AssemblyDocument assemblyDocument,
                                                                                          ComponentOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(assemblyDocument);
        ArgumentNullException.ThrowIfNull(occurrence);

        var sourceFileName = GetOccurrenceFileName(occurrence);
        var matchingOccurrences = new List<ComponentOccurrence>();

        foreach (ComponentOccurrence other in assemblyDocument.ComponentDefinition.Occurrences)
        {
            try
            {
                if (string.Equals(GetOccurrenceFileName(other), sourceFileName, StringComparison.OrdinalIgnoreCase))
                    matchingOccurrences.Add(other);
            }
            catch
            {
            }
        }

        return matchingOccurrences;
    }

    /// <summary>
    /// Outlines the occurrences in one highlight set with a fixed RGB color and returns the set to
    /// the caller, which decides when to remove it; an empty list creates nothing and returns null.
    /// Occurrences that the set refuses are skipped one by one so the rest still show.
    /// </summary>
    internal static HighlightSet? HighlightOccurrences(AssemblyDocument assemblyDocument,
                                                       IReadOnlyList<ComponentOccurrence> occurrences)
    {
        ArgumentNullException.ThrowIfNull(assemblyDocument);
        ArgumentNullException.ThrowIfNull(occurrences);

        if (occurrences.Count == 0)
            return null;

        var highlightSet = assemblyDocument.CreateHighlightSet();
        highlightSet.Color = assemblyDocument.Parent.TransientObjects.CreateColor(255, 160, 0);

        foreach (ComponentOccurrence occurrence in occurrences)
        {
            try
            {
                highlightSet.AddItem(occurrence);
            }
            catch
            {
            }
        }

        return highlightSet;
    }

    /// <summary>
    /// Looks only beside the model for drawings with the same base name, checking .idw before .dwg.
    /// For example, C:\A\Bracket.ipt checks C:\A\Bracket.idw and C:\A\Bracket.dwg, and both can be
    /// returned. Blank input gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> GetMatchingDrawingPaths(string originalFilePath)
    {
        if (string.IsNullOrWhiteSpace(originalFilePath))
            return Array.Empty<string>();

        var drawingPaths = new List<string>();
        AddMatchingDrawingPath(drawingPaths, originalFilePath, ".idw");
        AddMatchingDrawingPath(drawingPaths, originalFilePath, ".dwg");
        return drawingPaths;
    }

    /// <summary>
    /// Summary of the drawings found, e.g. '.idw, .dwg' when both exist, or null when none exist.
    /// </summary>
    internal static string? GetMatchingDrawingStatus(string originalFilePath)
    {
        var drawingPaths = GetMatchingDrawingPaths(originalFilePath);
        return drawingPaths.Count == 0
            ? null
            : string.Join(", ", drawingPaths.Select(Path.GetExtension));
    }

    /// <summary>
    /// Works in a fixed order: validate everything that can be checked up front, save the model
    /// copy, switch occurrences to it, copy drawings, then update the assembly. Validation throws
    /// before any file is written. A failure after SaveAs leaves the earlier steps in place, and
    /// the copied file remains.
    /// </summary>
    internal static void CreateIndependent(CreateIndependentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.AssemblyDocument);
        ArgumentNullException.ThrowIfNull(request.Occurrence);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.NewFilePath);

        if (!IsFirstLevelOccurrence(request.AssemblyDocument, request.Occurrence))
            throw new InvalidOperationException("Only first-level assembly components can be copied.");

        var originalFilePath = GetOccurrenceFileName(request.Occurrence);
        var originalExtension = Path.GetExtension(originalFilePath);
        var newExtension = Path.GetExtension(request.NewFilePath);
        // Extensions must match ignoring case, e.g. Bracket.ipt may become Bracket008.IPT but not
        // Bracket008.iam.
        if (!string.Equals(originalExtension, newExtension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The new file must use the same Inventor file extension as the original component.");

        // Full paths are compared ignoring case, so a relative or differently cased spelling of
        // the same file is still caught.
        if (string.Equals(Path.GetFullPath(originalFilePath), Path.GetFullPath(request.NewFilePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The new file path must be different from the original file path.");

        var newFolder = Path.GetDirectoryName(request.NewFilePath);
        if (string.IsNullOrWhiteSpace(newFolder))
            throw new InvalidOperationException("The destination folder is not valid.");

        // The folder is created before the existence check; for a new folder the check passes
        // trivially, and the folder remains even if a later step fails.
        Directory.CreateDirectory(newFolder);
        if (File.Exists(request.NewFilePath))
            throw new IOException("A file with the new name already exists.");

        var sourceDocument = request.Occurrence.Definition.Document as Document
                             ?? throw new InvalidOperationException("The selected component document could not be resolved.");

        // Gathered before SaveAs and Replace while every matching occurrence still points at the
        // original file; once Replace runs, replaced occurrences point at the new file and would
        // no longer match.
        IReadOnlyList<ComponentOccurrence> occurrencesToReplace = request.ReplaceAllOccurrences
            ? FindSameFileFirstLevelOccurrences(request.AssemblyDocument, request.Occurrence)
            : new[] { request.Occurrence };

        // The second argument requests a save-copy, so the open source document keeps its original
        // file name.
        sourceDocument.SaveAs(request.NewFilePath, true);

        foreach (ComponentOccurrence occurrence in occurrencesToReplace)
            occurrence.Replace(request.NewFilePath, false);

        if (request.CopyDrawing)
            CopyDrawingsIfAvailable(request.AssemblyDocument, originalFilePath, request.NewFilePath, request.KeepCopiedDrawingOpen);

        request.AssemblyDocument.Update();
    }

    /// <summary>
    /// Scans only the assembly's top-level occurrence collection. A nested occurrence is never the
    /// same object as a top-level entry and has a parent occurrence, so it is rejected.
    /// </summary>
    private static bool IsFirstLevelOccurrence(AssemblyDocument assemblyDocument, ComponentOccurrence occurrence)
    {
        foreach (ComponentOccurrence candidate in assemblyDocument.ComponentDefinition.Occurrences)
        {
            // An occurrence counts as first level when it is the same object as a top-level entry
            // or has no parent occurrence and the same name as one.
            if (ReferenceEquals(candidate, occurrence)
                || (occurrence.ParentOccurrence is null
                    && string.Equals(candidate.Name, occurrence.Name, StringComparison.Ordinal)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Copies each drawing from GetMatchingDrawingPaths in turn; an exception from one drawing,
    /// such as an existing target, stops the remaining ones.
    /// </summary>
    private static void CopyDrawingsIfAvailable(AssemblyDocument assemblyDocument,
                                                string sourceFilePath,
                                                string newFilePath,
                                                bool keepOpen)
    {
        var matchingDrawingPaths = GetMatchingDrawingPaths(sourceFilePath);
        if (matchingDrawingPaths.Count == 0)
            return;

        foreach (string matchingDrawingPath in matchingDrawingPaths)
            CopyDrawing(assemblyDocument, sourceFilePath, newFilePath, matchingDrawingPath, keepOpen);
    }

    /// <summary>
    /// Copies one drawing next to the new model under the drawing's extension, e.g.
    /// D:\New\Bracket008.ipt with source C:\A\Bracket.idw gives D:\New\Bracket008.idw. It then
    /// opens the copy, repoints views from the old model to the new one, and saves it. An existing
    /// target throws IOException after the model copy and the occurrence replacement have already
    /// happened.
    /// </summary>
    private static void CopyDrawing(AssemblyDocument assemblyDocument,
                                    string sourceFilePath,
                                    string newFilePath,
                                    string sourceDrawingPath,
                                    bool keepOpen)
    {
        var drawingExtension = Path.GetExtension(sourceDrawingPath);
        var newDrawingPath = Path.ChangeExtension(newFilePath, drawingExtension);
        if (File.Exists(newDrawingPath))
            throw new IOException($"A drawing with the new name already exists: {Path.GetFileName(newDrawingPath)}");

        File.Copy(sourceDrawingPath, newDrawingPath);
        // File.Copy on Windows keeps the source file's attributes, so a read-only source yields a
        // read-only copy; only that flag is cleared, because the copy is opened and saved below.
        var attributes = File.GetAttributes(newDrawingPath);
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(newDrawingPath, attributes & ~FileAttributes.ReadOnly);

        DrawingDocument? drawingDocument = null;

        try
        {
            // Opened visibly (second argument true). A result that is not a DrawingDocument
            // returns early, leaving the file copied but unchanged.
            drawingDocument = assemblyDocument.Parent.Documents.Open(newDrawingPath, true) as DrawingDocument;
            if (drawingDocument is null)
                return;

            ReplaceDrawingReferences(drawingDocument, sourceFilePath, newFilePath);
            drawingDocument.Update();
            drawingDocument.Save();
        }
        finally
        {
            // Runs on success and on failure. Close(true) skips saving, so an exception during
            // repointing closes the document without writing further changes, while keepOpen
            // leaves it open either way.
            if (drawingDocument is not null && !keepOpen)
                drawingDocument.Close(true);
        }
    }

    /// <summary>
    /// Adds the path only if a file with that extension exists beside the original.
    /// </summary>
    private static void AddMatchingDrawingPath(List<string> drawingPaths, string originalFilePath, string extension)
    {
        var drawingPath = Path.ChangeExtension(originalFilePath, extension);
        if (File.Exists(drawingPath))
            drawingPaths.Add(drawingPath);
    }

    /// <summary>
    /// Visits every view on every sheet; each view is handled on its own, so one failing view does
    /// not stop the rest.
    /// </summary>
    private static void ReplaceDrawingReferences(DrawingDocument drawingDocument,
                                                 string sourceFilePath,
                                                 string newFilePath)
    {
        foreach (Sheet sheet in drawingDocument.Sheets)
        {
            foreach (DrawingView drawingView in sheet.DrawingViews)
                TryReplaceDrawingViewReference(drawingView, sourceFilePath, newFilePath);
        }
    }

    /// <summary>
    /// Repoints a view only when its referenced document path equals the original model path
    /// ignoring case; views of other documents, or with no descriptor, are left alone. Any
    /// exception is swallowed, so a view that cannot be repointed keeps its old reference with no
    /// signal.
    /// </summary>
    private static void TryReplaceDrawingViewReference(DrawingView drawingView,
                                                       string sourceFilePath,
                                                       string newFilePath)
    {
        try
        {
            var descriptor = drawingView.ReferencedDocumentDescriptor;
            if (descriptor is null)
                return;

            if (!string.Equals(descriptor.FullDocumentName, sourceFilePath, StringComparison.OrdinalIgnoreCase))
                return;

            descriptor.ReferencedFileDescriptor.ReplaceReference(newFilePath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Case-insensitive test for the part and assembly extensions, e.g. .IPT passes; an empty
    /// extension fails.
    /// </summary>
    private static bool IsInventorModelExtension(string extension)
    {
        return string.Equals(extension, ".ipt", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".iam", StringComparison.OrdinalIgnoreCase);
    }

    // Returns true when an Autodesk Vault add-in is loaded and active inside Inventor.
    private static bool HasActiveVaultAddIn(Application invApp)
    {
        try
        {
            // Matches the word Vault in either the display name or the class ID string, ignoring
            // case, and requires the add-in to be activated; an exception while enumerating
            // add-ins ends the search with false.
            foreach (ApplicationAddIn addIn in invApp.ApplicationAddIns)
            {
                var displayName = addIn.DisplayName ?? string.Empty;
                var classIdString = addIn.ClassIdString ?? string.Empty;
                if ((displayName.Contains("Vault", StringComparison.OrdinalIgnoreCase)
                     || classIdString.Contains("Vault", StringComparison.OrdinalIgnoreCase))
                    && addIn.Activated)
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    // Returns true when at least one Autodesk Vault/DataManagement assembly
    // is loaded in the current AppDomain.
    private static bool HasLoadedVaultAssemblies()
    {
        // Checks only two name prefixes; the scans in TryGetVaultContext and
        // TryGetVaultContextViaKnownTypes also accept names starting with Connectivity., but such
        // an assembly does not count here.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var assemblyName = assembly.GetName().Name ?? string.Empty;
            if (assemblyName.StartsWith("Autodesk.Connectivity", StringComparison.OrdinalIgnoreCase)
                || assemblyName.StartsWith("Autodesk.DataManagement", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static object? TryExtractVaultConnection(object? candidate)
    {
        return FindVaultConnection(candidate, new HashSet<object>(ReferenceEqualityComparer.Instance));
    }


    /// <summary>
    /// Finds a Vault connection beneath any object, then reads its WebServiceManager and that
    /// object's DocumentService and NumberingService. Returns null unless all of these are found,
    /// so callers get both services or nothing.
    /// </summary>
    private static VaultServiceContext? TryExtractVaultContext(object? candidate)
    {
        var connection = FindVaultConnection(candidate, new HashSet<object>(ReferenceEqualityComparer.Instance));
        if (connection is null)
            return null;

        var webServiceManager = GetPropertyValue(connection, "WebServiceManager");
        if (webServiceManager is null)
            return null;

        var documentService = GetPropertyValue(webServiceManager, "DocumentService");
        var numberingService = GetPropertyValue(webServiceManager, "NumberingService");
        return documentService is null || numberingService is null
            ? null
            : new VaultServiceContext(documentService, numberingService);
    }

    // Orchestrates Vault context discovery through three strategies:
    //   1. Known static types in the Vault SDK (VaultContext.ActiveConnection)
    //   2. Inventor VaultAddIn Automation object introspection
    //   3. Fallback assembly scan for static singletons / static fields
    private static VaultServiceContext? TryGetVaultContext(Application invApp, Action<string>? log = null)
    {
        try
        {
            var hasVaultAddIn = HasActiveVaultAddIn(invApp);
            var hasVaultAssemblies = HasLoadedVaultAssemblies();
            log?.Invoke($"[VaultCtx] HasActiveVaultAddIn={hasVaultAddIn}, HasLoadedVaultAssemblies={hasVaultAssemblies}");

            // With neither sign of Vault present, discovery stops here and none of the reflection
            // scans below run.
            if (!hasVaultAddIn && !hasVaultAssemblies)
                return null;

            // Strategy 1 – known static VaultContext / ConnectionManager types
            var fromKnownType = TryGetVaultContextViaKnownTypes(log);
            if (fromKnownType is not null)
            {
                log?.Invoke("[VaultCtx] Found context via known static types.");
                return fromKnownType;
            }

            // Strategy 2 – Inventor VaultAddIn Automation object
            log?.Invoke("[VaultCtx] Known-types path failed, trying the Vault add-in Automation...");
            var fromAddIn = TryGetVaultContextViaAddIn(invApp, log);
            if (fromAddIn is not null)
            {
                log?.Invoke("[VaultCtx] Found context via add-in Automation.");
                return fromAddIn;
            }

            // Strategy 3 – fallback assembly scan
            log?.Invoke("[VaultCtx] Add-in path failed, falling back to full scan...");
            // Reads every public static non-indexed property and public static field of each
            // loadable type in assemblies with Vault-related prefixes. Reading a property runs its
            // getter, and getter or field failures count as null. The first object that yields a
            // context wins, in assembly and type enumeration order.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var assemblyName = assembly.GetName().Name ?? string.Empty;
                if (!assemblyName.StartsWith("Autodesk.Connectivity", StringComparison.OrdinalIgnoreCase)
                    && !assemblyName.StartsWith("Autodesk.DataManagement", StringComparison.OrdinalIgnoreCase)
                    && !assemblyName.StartsWith("Connectivity.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var type in SafeGetTypes(assembly))
                {
                    foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (property.GetIndexParameters().Length != 0)
                            continue;

                        var context = TryExtractVaultContext(GetStaticPropertyValue(property));
                        if (context is not null)
                        {
                            log?.Invoke($"[VaultCtx] Found context via scan: {type.FullName}.{property.Name}");
                            return context;
                        }
                    }

                    foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        var context = TryExtractVaultContext(GetStaticFieldValue(field));
                        if (context is not null)
                        {
                            log?.Invoke($"[VaultCtx] Found context via scan: {type.FullName}.{field.Name}");
                            return context;
                        }
                    }
                }
            }

            log?.Invoke("[VaultCtx] All paths exhausted — no Vault connection found.");
        }
        catch (Exception ex)
        {
            // Any exception ends discovery with null after logging only its message.
            log?.Invoke($"[VaultCtx] Exception: {ex.Message}");
        }

        return null;
    }

    // Inspects the running VaultAddIn object (Inventor Automation) looking for a
    // VaultContext or ConnectionManager, then digs into them for the service delegates.
    private static VaultServiceContext? TryGetVaultContextViaAddIn(Application invApp, Action<string>? log = null)
    {
        try
        {
            // Add-ins are tried in enumeration order; one that is inactive, has no Automation
            // object, or yields nothing is skipped and the next one is tried.
            foreach (ApplicationAddIn addIn in invApp.ApplicationAddIns)
            {
                var displayName = addIn.DisplayName ?? string.Empty;
                var classIdStr = addIn.ClassIdString ?? string.Empty;

                if (!displayName.Contains("Vault", StringComparison.OrdinalIgnoreCase)
                    && !classIdStr.Contains("Vault", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!addIn.Activated)
                    continue;

                log?.Invoke($"[VaultCtx] Found Vault add-in: '{displayName}' ({classIdStr})");

                object? automation = null;
                // An exception while reading Automation is treated the same as a null value.
                try { automation = addIn.Automation; }
                catch { }

                if (automation is null)
                {
                    log?.Invoke("[VaultCtx] Automation object is null — add-in not fully initialised?");
                    continue;
                }

                log?.Invoke($"[VaultCtx] Automation type: {automation.GetType().FullName}");

                // Try extracting a context directly from the Automation object first
                var context = TryExtractVaultContext(automation);
                if (context is not null)
                    return context;

                // Drill into well-known property names on the Automation object
                foreach (var propName in new[] { "VaultContext", "Context", "Connection", "ActiveConnection" })
                {
                    // GetPropertyValue yields null for a missing name or a throwing getter, and
                    // then the next name is tried.
                    var propVal = GetPropertyValue(automation, propName);
                    if (propVal is null)
                        continue;

                    log?.Invoke($"[VaultCtx] Trying Automation.{propName} ({propVal.GetType().FullName})");
                    context = TryExtractVaultContext(propVal);
                    if (context is not null)
                        return context;
                }

                log?.Invoke("[VaultCtx] Could not extract context from add-in Automation.");
            }
        }
        catch (Exception ex)
        {
            log?.Invoke($"[VaultCtx] Exception in add-in path: {ex.Message}");
        }

        return null;
    }

    // Tries known public static types used by the Autodesk Vault SDK to hold
    // the active connection / context.
    private static VaultServiceContext? TryGetVaultContextViaKnownTypes(Action<string>? log = null)
    {
        // Type names carry no version numbers, so they resolve across all Vault releases.
        var knownTypeNames = new[]
        {
            "Autodesk.DataManagement.Client.Framework.Vault.VaultContext",
            "Autodesk.DataManagement.Client.Framework.Vault.ConnectionManager"
        };

        // These static properties are tried in this order on each type found. GetProperty returns
        // null for a missing one, which passes through GetStaticPropertyValue and
        // TryExtractVaultContext as null.
        var staticPropertyNames = new[] { "ActiveConnection", "Connection", "Current" };

        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var name = assembly.GetName().Name ?? string.Empty;
            if (!name.StartsWith("Autodesk.Connectivity", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("Autodesk.DataManagement", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("Connectivity.", StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var typeName in knownTypeNames)
            {
                // Assembly.GetType returns null when the type is not defined in that assembly, so
                // each known name is checked against every matching assembly.
                var type = assembly.GetType(typeName);
                if (type is null)
                    continue;

                log?.Invoke($"[VaultCtx] Found type '{typeName}' in {name}");

                foreach (var propName in staticPropertyNames)
                {
                    var prop = type.GetProperty(propName, BindingFlags.Public | BindingFlags.Static);
                    var context = TryExtractVaultContext(GetStaticPropertyValue(prop));
                    if (context is not null)
                    {
                        log?.Invoke($"[VaultCtx] Got context from {typeName}.{propName}");
                        return context;
                    }
                }
            }
        }

        return null;
    }


    /// <summary>
    /// Asks the numbering service for activated file numbering schemes by calling a two-parameter
    /// GetNumberingSchemes with the string FILE and a status filter. It then turns the returned
    /// array into VaultScheme records, default first and then by name. Every failure, from a
    /// missing method to a non-array result, is logged and yields an empty list.
    /// </summary>
    private static IReadOnlyList<VaultScheme> GetSchemesFromNumberingService(object numberingService, Action<string>? log = null)
    {
        var method = numberingService.GetType().GetMethods()
            .FirstOrDefault(m => m.Name == "GetNumberingSchemes" && m.GetParameters().Length == 2);

        if (method is null)
        {
            log?.Invoke("[VaultSchemes] GetNumberingSchemes(2-param) method not found on NumberingService.");
            return Array.Empty<VaultScheme>();
        }

        var param1Type = method.GetParameters()[1].ParameterType;
        log?.Invoke($"[VaultSchemes] GetNumberingSchemes param[1] type: {param1Type.FullName}");

        // Determine the argument value to pass for the status filter
        object? statusArg = null;
        // The filter argument follows the parameter's type. An enum gets its Activated member,
        // parsed ignoring case, or the member with value 0 if that name does not parse. Any other
        // type gets the plain string.
        if (param1Type.IsEnum)
        {
            try
            {
                statusArg = Enum.Parse(param1Type, "Activated", ignoreCase: true);
            }
            catch (Exception ex)
            {
                log?.Invoke($"[VaultSchemes] Enum.Parse('Activated') failed: {ex.Message}");
                statusArg = Enum.ToObject(param1Type, 0);
                log?.Invoke($"[VaultSchemes] Fell back to Enum.ToObject(0) = {statusArg}");
            }
        }
        else
        {
            statusArg = "Activated";
        }

        object? result;

        try
        {
            result = method.Invoke(numberingService, new object?[] { "FILE", statusArg });
        }
        catch (Exception ex)
        {
            log?.Invoke($"[VaultSchemes] GetNumberingSchemes invoke exception: {ex.InnerException?.Message ?? ex.Message}");
            return Array.Empty<VaultScheme>();
        }


        log?.Invoke($"[VaultSchemes] GetNumberingSchemes returned: {result?.GetType().FullName ?? "null"}");

        // Any CLR array is accepted whatever its element type; a list or other collection is
        // logged and treated as empty.
        if (result is not Array array)
        {
            log?.Invoke($"[VaultSchemes] Result is not an Array — raw value: {result}");
            return Array.Empty<VaultScheme>();
        }

        log?.Invoke($"[VaultSchemes] Scheme array length: {array.Length}");

        if (array.Length == 0)
            return Array.Empty<VaultScheme>();

        var schemes = new List<VaultScheme>();

        // Entries whose ID cannot be read are skipped, while a missing name is replaced by
        // 'Scheme' plus the ID.
        foreach (object scheme in array)
        {
            var id = GetSchemeId(scheme);
            var name = (GetPropertyValue(scheme, "Name") as string) ?? $"Scheme {id}";

            // The default flag is read from IsDflt, falling back to IsDefault
            var isDefault = GetPropertyValue(scheme, "IsDflt") is true
                            || GetPropertyValue(scheme, "IsDefault") is true;

            log?.Invoke($"[VaultSchemes] Scheme: Id={id}, Name='{name}', IsDflt={isDefault}");

            if (id < 0)
            {
                log?.Invoke($"[VaultSchemes] Skipping scheme '{name}' — could not read SchmID");
                continue;
            }

            // Kept schemes are sorted after the loop, e.g. B (default), a and C end up as B, a, C
            // because ties compare names ignoring case.
            schemes.Add(new VaultScheme(id, name, isDefault));
        }

        // Default scheme first, then alphabetical
        schemes.Sort((a, b) => a.IsDefault == b.IsDefault
            ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
            : a.IsDefault ? -1 : 1);

        log?.Invoke($"[VaultSchemes] Returning {schemes.Count} scheme(s).");
        return schemes;
    }

    /// <summary>
    /// Reads a scheme entity's ID from <c>SchmID</c>, falling back to <c>Id</c>.
    /// </summary>
    private static long GetSchemeId(object scheme)
    {
        var value = GetPropertyValue(scheme, "SchmID") ?? GetPropertyValue(scheme, "Id");
        // A long is used as is and an int is widened, e.g. 42 stays 42; null or any other type,
        // such as a string, gives -1, which the caller skips. Id is read only when SchmID is null,
        // so a SchmID of another type gives -1 without trying Id.
        return value switch
        {
            long l => l,
            int i => i,
            _ => -1
        };
    }

    private static object? ResolveEnumValue(string fullTypeName, string valueName)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                var type = assembly.GetType(fullTypeName);
                if (type is null || !type.IsEnum)
                    continue;

                return Enum.Parse(type, valueName);
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first search through an object graph for a live Vault connection. The visited set,
    /// keyed by reference, stops cycles: any object already seen returns null at once. A candidate
    /// is returned when its type is the Vault Connection class and it reports itself connected.
    /// Otherwise only objects whose type or assembly name looks Vault-related are explored, through
    /// every non-indexed public and non-public instance property, skipping null, string and
    /// value-type values. The first connection found is returned.
    /// </summary>
    private static object? FindVaultConnection(object? candidate, HashSet<object> visited)
    {
        if (candidate is null || !visited.Add(candidate))
            return null;

        var type = candidate.GetType();

        // If the candidate already IS the Connection object (e.g. it was resolved
        // via reflection through ConnectionManager/VaultContext properties),
        // accept it directly without requiring namespace-wide identification first.
        if (string.Equals(type.FullName, "Autodesk.DataManagement.Client.Framework.Vault.Currency.Connections.Connection", StringComparison.Ordinal)
            && (GetPropertyValue(candidate, "IsConnected") is true || GetPropertyValue(candidate, "Connected") is true))
            return candidate;

        var isVaultOrConnection = type.FullName?.Contains("Vault", StringComparison.OrdinalIgnoreCase) == true
                                  || type.Assembly.GetName().Name?.Contains("Vault", StringComparison.OrdinalIgnoreCase) == true
                                  || type.Assembly.GetName().Name?.StartsWith("Autodesk.DataManagement", StringComparison.OrdinalIgnoreCase) == true
                                  || type.Assembly.GetName().Name?.StartsWith("Connectivity.", StringComparison.OrdinalIgnoreCase) == true
                                  || type.Assembly.GetName().Name?.StartsWith("Autodesk.Connectivity", StringComparison.OrdinalIgnoreCase) == true;

        if (!isVaultOrConnection)
            return null;

        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length != 0)
                continue;

            // Reading each property runs its getter; a getter that throws yields null through
            // GetPropertyValue and is skipped.
            var nextValue = GetPropertyValue(candidate, property.Name);
            if (nextValue is null)
                continue;

            if (nextValue is string)
                continue;

            if (nextValue.GetType().IsValueType)
                continue;

            var resolved = FindVaultConnection(nextValue, visited);
            if (resolved is not null)
                return resolved;
        }

        return null;
    }

    /// <summary>
    /// Returns all types of an assembly. On a partial load failure it returns only the types that
    /// did load, with the nulls in ReflectionTypeLoadException.Types dropped. Any other failure
    /// gives an empty array.
    /// </summary>
    private static Type[] SafeGetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(type => type is not null).Cast<Type>().ToArray();
        }
        catch
        {
            return Array.Empty<Type>();
        }
    }

    /// <summary>
    /// Reads a static property, treating a null PropertyInfo or a getter exception as null.
    /// </summary>
    private static object? GetStaticPropertyValue(PropertyInfo? property)
    {
        if (property is null)
            return null;

        try
        {
            return property.GetValue(null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a static field; an exception while reading it gives null.
    /// </summary>
    private static object? GetStaticFieldValue(FieldInfo field)
    {
        try
        {
            return field.GetValue(null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looks up the property by name among the public, non-public, instance and static members of
    /// the runtime type, so static properties are also read through an instance. Returns null for a
    /// null target, a missing property, an ambiguous name, or a getter that throws.
    /// </summary>
    private static object? GetPropertyValue(object? target, string propertyName)
    {
        if (target is null)
            return null;

        try
        {
            var property = target.GetType().GetProperty(propertyName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return property?.GetValue(target);
        }
        catch
        {
            return null;
        }
    }

    private static object? InvokeMethod(object target, string methodName, object[] parameters)
    {
        try
        {
            var method = target.GetType().GetMethod(methodName,
                parameters.Select(p => p?.GetType() ?? typeof(object)).ToArray());

            if (method is not null)
                return method.Invoke(target, parameters);

            method = target.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length);

            return method?.Invoke(target, parameters);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gives the save dialog a folder that exists; a blank or missing folder becomes the user's
    /// Documents folder.
    /// </summary>
    private static string GetExistingFolderOrDocuments(string folder)
    {
        return string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : folder;
    }

    /// <summary>
    /// Compares by object identity and hashes with RuntimeHelpers.GetHashCode, so the visited set
    /// in FindVaultConnection tracks instances even when their type overrides Equals or
    /// GetHashCode; two distinct but equal objects are both visited.
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        internal static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

        public bool Equals(object? x, object? y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
