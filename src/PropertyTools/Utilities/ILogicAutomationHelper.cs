/*
 * Writes an iLogic rule file into a temporary folder and runs it on a document through the iLogic
 * add-in's late-bound automation object. EnsureExternalRuleFile returns the path that
 * TryRunExternalRule expects. After argument checks, TryRunExternalRule reports each failure
 * through errorMessage and a false result instead of throwing.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Inventor;
using File = System.IO.File;
using Path = System.IO.Path;
using Application = Inventor.Application;

namespace PropertyTools.Utilities
{
    public static class ILogicAutomationHelper
    {
        /// <summary>
        /// This class id string is the key used to look up the add-in in ApplicationAddIns.
        /// </summary>
        private const string ILogicAddInClsid = "{3BDD8D79-2179-4B11-8A5A-257B1C0263AC}";

        public static string EnsureExternalRuleFile(
            string ruleFileName,
            string ruleContent)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(ruleFileName);
            ArgumentException.ThrowIfNullOrWhiteSpace(ruleContent);

            // The folder is "Flow\iLogic" under the user's temp path. CreateDirectory does nothing
            // when it already exists.
            string ruleDirectory = Path.Combine(
                Path.GetTempPath(),
                "Flow",
                "iLogic");
            Directory.CreateDirectory(ruleDirectory);

            string rulePath = Path.Combine(ruleDirectory, ruleFileName.Trim());
            // The file is rewritten only when it is missing or its text differs ordinally, so
            // repeated calls with the same content leave it untouched. ReadAllText drops a BOM, so
            // the comparison covers text only.
            if (!File.Exists(rulePath) ||
                !string.Equals(
                    File.ReadAllText(rulePath),
                    ruleContent,
                    StringComparison.Ordinal))
            {
                File.WriteAllText(rulePath, ruleContent, s_utf8NoBom);
            }

            return rulePath;
        }

        public static bool TryRunExternalRule(
            Application inventorApplication,
            Document document,
            string rulePath,
            out string errorMessage)
        {
            ArgumentNullException.ThrowIfNull(inventorApplication);
            ArgumentNullException.ThrowIfNull(document);
            ArgumentException.ThrowIfNullOrWhiteSpace(rulePath);

            errorMessage = string.Empty;
            // The file is checked first, so a missing rule is reported without contacting the
            // add-in.
            if (!File.Exists(rulePath))
            {
                errorMessage = "External iLogic rule not found: " + rulePath;
                return false;
            }

            ApplicationAddIn? addIn;
            object? automation;
            try
            {
                // Lookup failures from the COM indexer are turned into the error message.
                addIn = inventorApplication.ApplicationAddIns[ILogicAddInClsid];
            }
            catch (COMException ex)
            {
                errorMessage = ex.Message;
                return false;
            }

            if (addIn == null)
            {
                errorMessage = "iLogic add-in is not available.";
                return false;
            }

            automation = addIn.Automation;
            if (automation == null)
            {
                errorMessage = "iLogic automation is not available.";
                return false;
            }

            try
            {
                // The method is called late-bound by name through reflection on the COM object,
                // passing the document and the rule path.
                automation.GetType().InvokeMember(
                    "RunExternalRule",
                    BindingFlags.InvokeMethod,
                    null,
                    automation,
                    [document, rulePath]);
                return true;
            }
            catch (MissingMethodException ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            catch (ArgumentException ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            catch (TargetInvocationException ex)
            {
                // A TargetInvocationException wraps the error raised by the call, so the inner
                // message is the useful one when present.
                errorMessage = ex.InnerException?.Message ?? ex.Message;
                return false;
            }
            catch (COMException ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Rule files are written as UTF-8 without a byte order mark.
        /// </summary>
        private static readonly UTF8Encoding s_utf8NoBom = new UTF8Encoding(false);
    }
}
