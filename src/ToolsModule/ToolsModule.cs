/*
 * Holds two immutable records: a named scheme whose display text marks the default, and a pair of
 * untyped service objects.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ToolsModule
{
    internal sealed record VaultScheme(long Id, string Name, bool IsDefault)
    {
        public override string ToString()
        {
            // A default scheme named Main displays as "Main (default)"; others show just the name.
            return IsDefault ? $"{Name} (default)" : Name;
        }
    }

    internal sealed record VaultServiceContext(object DocumentService, object NumberingService);
}
