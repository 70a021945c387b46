using Inventor;

namespace PropertyTools.UI
{
    /// <summary>
    /// Enumerates the document mode required by model-state validation.
    /// </summary>
    internal enum ModelStateScope
    {
        /// <summary>
        /// Represents the none option.
        /// </summary>
        None,
        /// <summary>
        /// Represents the member option.
        /// </summary>
        Member,
        /// <summary>
        /// Represents the multiple option.
        /// </summary>
        Multiple,
        /// <summary>
        /// Represents the factory option.
        /// </summary>
        Factory
    }
}
