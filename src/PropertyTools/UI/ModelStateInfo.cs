/*
 * Pairs a model-state scope with names; None is an empty, scope-None instance.
 */
namespace PropertyTools.UI
{
    internal sealed record ModelStateInfo(ModelStateScope Scope, string[] ModelStateNames)
    {
        public static ModelStateInfo None { get; } = new(ModelStateScope.None, System.Array.Empty<string>());
    }
}
