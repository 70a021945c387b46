using System;
using Inventor;

namespace PropertyTools.Modules
{
    /// <summary>
    /// Event data for document-saving notifications raised by addin modules.
    /// </summary>
    public sealed class DocumentSavingEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the document that is being saved.
        /// </summary>
        public Document Document { get; }

        /// <summary>
        /// Internal so only the add-in raises this event; modules receive the document being saved
        /// but cannot create these arguments.
        /// </summary>
        internal DocumentSavingEventArgs(Document document)
        {
            Document = document;
        }
    }
}
