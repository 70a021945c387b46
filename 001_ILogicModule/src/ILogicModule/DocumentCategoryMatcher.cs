using System;
using System.Collections.Generic;
using Inventor;
using PropertyTools.Configuration;

namespace ILogicModule
{
    /// <summary>
    /// Finds a document's category the way the add-in's property panel does (PropertyTools keeps
    /// its matcher private): categories in configured order, the first whose rules all pass wins,
    /// a category without rules never matches. Only real documents are matched here, so
    /// categories reserved for virtual components never match.
    /// </summary>
    internal static class DocumentCategoryMatcher
    {
        /// <summary>
        /// The category a rule's filter names: by id first, then by name without regard to case (as
        /// the settings page selects it). Null when neither is set or neither is found.
        /// </summary>
        internal static DocumentCategoryDefinition FindFilterCategory(
            IReadOnlyList<DocumentCategoryDefinition> categories,
            int categoryId,
            string categoryName)
        {
            if (categories == null)
                return null;

            if (categoryId > 0)
            {
                foreach (DocumentCategoryDefinition category in categories)
                {
                    if (category != null && category.Id == categoryId)
                        return category;
                }
            }

            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                foreach (DocumentCategoryDefinition category in categories)
                {
                    if (category != null && string.Equals(category.Name, categoryName, StringComparison.OrdinalIgnoreCase))
                        return category;
                }
            }

            return null;
        }

        internal static DocumentCategoryDefinition Match(IReadOnlyList<DocumentCategoryDefinition> categories, Document document)
        {
            if (categories == null || document == null)
                return null;

            foreach (DocumentCategoryDefinition category in categories)
            {
                if (category?.Rules == null || category.Rules.Count == 0)
                    continue;

                // Categories with an "Is Virtual" sub-type rule are for virtual components only.
                bool forVirtual = category.Rules.Exists(r =>
                    r != null &&
                    (r.SourceType == "Special" || r.SourceType == "Document sub-type") &&
                    string.Equals(r.Value, "Virtual", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.Operator, "Is", StringComparison.OrdinalIgnoreCase));
                if (forVirtual)
                    continue;

                bool allMatch = true;
                foreach (DocumentCategoryRule rule in category.Rules)
                {
                    if (rule == null || !RuleMatches(rule, document))
                    {
                        allMatch = false;
                        break;
                    }
                }

                if (allMatch)
                    return category;
            }

            return null;
        }

        private static bool RuleMatches(DocumentCategoryRule rule, Document document)
        {
            if ((rule.SourceType == "Special" || rule.SourceType == "Document sub-type") &&
                string.Equals(rule.Value, "Virtual", StringComparison.OrdinalIgnoreCase))
            {
                // A real document is never virtual, whatever the operator.
                return false;
            }

            if (rule.SourceType == "File extension")
                return FileExtensionMatches(rule, document);

            if (rule.SourceType == "Property" || rule.SourceType == "iProperty")
                return PropertyMatches(rule, document);

            if (rule.SourceType == "Document sub-type" || rule.SourceType == "Special")
            {
                bool subTypeMatches = false;
                try
                {
                    switch (rule.Value)
                    {
                        case "Sheet metal":
                            subTypeMatches = (document as PartDocument)?.ComponentDefinition is SheetMetalComponentDefinition;
                            break;
                        case "Weldment assembly":
                            subTypeMatches = (document as AssemblyDocument)?.ComponentDefinition is WeldmentComponentDefinition;
                            break;
                        case "Content Center part":
                            subTypeMatches = (document as PartDocument)?.ComponentDefinition?.IsContentMember == true;
                            break;
                    }
                }
                catch
                {
                }

                return string.Equals(rule.Operator, "Is", StringComparison.OrdinalIgnoreCase)
                    ? subTypeMatches
                    : !subTypeMatches;
            }

            // Unknown source types fail the category.
            return false;
        }

        private static bool FileExtensionMatches(DocumentCategoryRule rule, Document document)
        {
            string extension = string.Empty;
            try
            {
                extension = System.IO.Path.GetExtension(document.FullFileName)?.TrimStart('.').ToLowerInvariant() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(extension))
                {
                    // Unsaved documents: the extension their type would have.
                    switch (document.DocumentType)
                    {
                        case DocumentTypeEnum.kPartDocumentObject: extension = "ipt"; break;
                        case DocumentTypeEnum.kAssemblyDocumentObject: extension = "iam"; break;
                        case DocumentTypeEnum.kDrawingDocumentObject: extension = "idw"; break;
                        case DocumentTypeEnum.kPresentationDocumentObject: extension = "ipn"; break;
                        default: extension = string.Empty; break;
                    }
                }
            }
            catch
            {
            }

            bool extensionMatches = rule.Value == "idw/dwg"
                ? (extension == "idw" || extension == "dwg")
                : string.Equals(extension, rule.Value, StringComparison.OrdinalIgnoreCase);

            // Any operator other than "Is" negates.
            return string.Equals(rule.Operator, "Is", StringComparison.OrdinalIgnoreCase)
                ? extensionMatches
                : !extensionMatches;
        }

        private static bool PropertyMatches(DocumentCategoryRule rule, Document document)
        {
            string value = string.Empty;
            bool found = false;
            try
            {
                // The first property with that name in any property set, name compared without
                // regard to case.
                if (!string.IsNullOrWhiteSpace(rule.PropertyName))
                {
                    foreach (PropertySet propertySet in document.PropertySets)
                    {
                        foreach (Property property in propertySet)
                        {
                            if (string.Equals(property.Name, rule.PropertyName, StringComparison.OrdinalIgnoreCase))
                            {
                                object raw = property.Value;
                                value = raw is bool b ? b.ToString() : (raw?.ToString() ?? string.Empty);
                                found = true;
                                break;
                            }
                        }

                        if (found)
                            break;
                    }
                }
            }
            catch
            {
            }

            bool isEqual = string.Equals(NormalizeBoolish(value), NormalizeBoolish(rule.Value), StringComparison.OrdinalIgnoreCase);
            switch (rule.Operator)
            {
                case "Exists": return found;
                case "Do not exist": return !found;
                case "Is not": return !isEqual;
                // "Is" and unknown operators compare for equality.
                default: return isEqual;
            }
        }

        /// <summary>
        /// "yes", "1" and True compare as "true"; "no", "0" and False as "false".
        /// </summary>
        private static string NormalizeBoolish(string value)
        {
            string normalized = value?.Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "true":
                case "yes":
                case "1":
                    return "true";
                case "false":
                case "no":
                case "0":
                    return "false";
                default:
                    return normalized ?? string.Empty;
            }
        }
    }
}
