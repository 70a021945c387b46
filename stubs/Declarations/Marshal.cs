// Stand-in for the one System.Runtime.InteropServices.Marshal member the add-in calls (ReleaseComObject, at
// AddInServer.Deactivate). The framework's throws for an object that is not a COM wrapper, and the host stand-in's
// objects are managed ones (Mono has no COM), so this releases real COM wrappers through the framework and leaves
// managed objects alone. Compiled (internal) into PropertyTools.dll; it shadows the framework class there.
using System.Reflection;

namespace System.Runtime.InteropServices
{
    internal static class Marshal
    {
        private static readonly Type s_frameworkMarshal = typeof(object).Assembly.GetType("System.Runtime.InteropServices.Marshal", throwOnError: true)!;

        /// <summary>As the framework's: throws for null; 0 for a managed object, which holds no COM reference.</summary>
        public static int ReleaseComObject(object o)
        {
            if (o is null)
            {
                throw new ArgumentNullException(nameof(o));
            }

            bool isComObject = (bool)s_frameworkMarshal.GetMethod("IsComObject")!.Invoke(null, new[] { o })!;
            return isComObject ? (int)s_frameworkMarshal.GetMethod("ReleaseComObject")!.Invoke(null, new[] { o })! : 0;
        }
    }
}
