using System.Collections.Generic;

namespace ILogicModule
{
    /// <summary>
    /// The iLogic module's settings: the ordered list of rule buttons. The order is the order of
    /// the buttons.
    /// </summary>
    public sealed class ILogicModuleConfiguration
    {
        /// <summary>
        /// Never null after ILogicConfigStore.Load; a new configuration starts empty.
        /// </summary>
        public List<ILogicRuleEntry> Rules { get; set; } = new List<ILogicRuleEntry>();
    }
}
