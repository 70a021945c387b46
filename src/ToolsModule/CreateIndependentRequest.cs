/*
 * Immutable record carrying one request's inputs: assembly, occurrence, new file path, and four
 * option flags.
 */
namespace ToolsModule;

internal sealed record CreateIndependentRequest(
    Inventor.AssemblyDocument AssemblyDocument,
    Inventor.ComponentOccurrence Occurrence,
    string NewFilePath,
    bool CopyDrawing,
    bool ReplaceAllOccurrences,
    bool UseVaultNumbering,
    bool KeepCopiedDrawingOpen);
