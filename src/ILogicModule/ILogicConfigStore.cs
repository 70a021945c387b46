using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ILogicModule
{
    /// <summary>
    /// Reads and writes the iLogic module's configuration file, a JSON object
    /// <c>{ "Rules": [ { "RuleId": ..., "RulePath": ..., ... } ] }</c> with the property names of
    /// ILogicRuleEntry.
    /// </summary>
    public static class ILogicConfigStore
    {
        /// <summary>
        /// The file's name in the host's configuration folder.
        /// </summary>
        public const string ConfigFileName = "iLogicRules.json";

        private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// The configuration file inside the given configuration folder.
        /// </summary>
        public static string GetConfigPath(string configDirectory)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(configDirectory);
            return Path.Combine(configDirectory, ConfigFileName);
        }

        /// <summary>
        /// A missing file gives an empty configuration. Rules is never null and holds no null
        /// entries; null strings read from the file become empty. A file that is not valid JSON
        /// throws InvalidDataException rather than reading as empty, so a later save does not
        /// silently replace rules the user still has in it.
        /// </summary>
        public static ILogicModuleConfiguration Load(string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);

            if (!File.Exists(path))
                return new ILogicModuleConfiguration();

            string json = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json))
                return new ILogicModuleConfiguration();

            ILogicModuleConfiguration configuration;
            try
            {
                configuration = JsonSerializer.Deserialize<ILogicModuleConfiguration>(json, s_jsonOptions);
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("The iLogic configuration file is not valid: " + path, ex);
            }

            return Normalize(configuration);
        }

        /// <summary>
        /// Writes the whole configuration, creating the folder if needed.
        /// </summary>
        public static void Save(ILogicModuleConfiguration configuration, string path)
        {
            ArgumentNullException.ThrowIfNull(configuration);
            ArgumentException.ThrowIfNullOrWhiteSpace(path);

            string fullPath = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, JsonSerializer.Serialize(configuration, s_jsonOptions));
        }

        private static ILogicModuleConfiguration Normalize(ILogicModuleConfiguration configuration)
        {
            ILogicModuleConfiguration result = new ILogicModuleConfiguration();
            if (configuration?.Rules == null)
                return result;

            foreach (ILogicRuleEntry rule in configuration.Rules)
            {
                if (rule == null)
                    continue;

                result.Rules.Add(new ILogicRuleEntry
                {
                    RuleId = rule.RuleId ?? string.Empty,
                    RulePath = rule.RulePath ?? string.Empty,
                    ButtonLabel = rule.ButtonLabel ?? string.Empty,
                    ButtonTooltip = rule.ButtonTooltip ?? string.Empty,
                    IconPath = rule.IconPath ?? string.Empty,
                    EnableForPart = rule.EnableForPart,
                    EnableForSheetMetal = rule.EnableForSheetMetal,
                    EnableForAssembly = rule.EnableForAssembly,
                    EnableForDrawing = rule.EnableForDrawing,
                    UseLargeIcon = rule.UseLargeIcon,
                    ThemedIcon = rule.ThemedIcon,
                    PlaceInRibbon = rule.PlaceInRibbon,
                    CategoryFilterId = rule.CategoryFilterId,
                    CategoryFilter = rule.CategoryFilter ?? string.Empty
                });
            }

            return result;
        }
    }
}
