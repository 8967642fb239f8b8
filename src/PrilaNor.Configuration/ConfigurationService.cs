/*
 * Loads config.yml from the common application data folder into a process-wide singleton of nested
 * dictionaries. The first read of Instance deserializes the file under a lock, and later reads
 * return the same object. Getters read a whole section or a single key, while setters create
 * missing sections, rewrite the whole file and then raise OnConfigChange. Sections count only when
 * stored as Dictionary<object, object?>, the shape YamlDotNet gives nested mappings typed as
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PrilaNor.Helper;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace PrilaNor.Configuration
{
    public class ConfigurationService
    {
        private static readonly object _lock = new();
        private static ConfigurationService? _instance;
        /// <summary>
        /// Null until LoadConfig fills it; the setters create it if it is still missing.
        /// </summary>
        private Dictionary<string, object?>? _configData;
        public Action? OnConfigChange;

        public Dictionary<string, object?>? ConfigurationData => _configData;

        public string programDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrilaNor");

        private ConfigurationService() { }

        public static ConfigurationService Instance
        {
            get
            {
                // The outer check avoids taking the lock after the first load, and the inner check
                // stops two threads that both saw null from loading twice.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            // If config.yml is missing or unreadable, the exception leaves
                            // Instance and _instance stays null, so the next access tries to load
                            // again.
                            _instance = LoadConfig();
                        }
                    }
                }
                return _instance;
            }
        }

        private static ConfigurationService? LoadConfig()
        {
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

                var programDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrilaNor");

            using var reader = new StreamReader(Path.Combine(programDataPath, "config.yml"));

            var nestedData = deserializer.Deserialize<Dictionary<string, object?>>(reader);
            Logger.Log("Loaded configuration file.");
            return new ConfigurationService { _configData = nestedData };

        }

        /// <summary>
        /// Returns null when the section is absent or not a mapping, but throws when the section
        /// exists without the key. For example, a missing section "db" gives null, while a section
        /// "db" without "port" throws. A key whose value is null also gives null.
        /// </summary>
        public string? GetConfigValue(string section, string key)
        {
            if (_configData != null && _configData.TryGetValue(section, out var sectionObj)
                && sectionObj is Dictionary<object, object?> sectionData)
            {
                if (sectionData.TryGetValue(key, out var value))
                {
                    return value?.ToString();
                }
                else
                {
                    throw new KeyNotFoundException($"Key '{key}' not found in section '{section}'.");
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the section into a new string-keyed dictionary, so adding or removing keys in the
        /// result leaves the stored section unchanged, though nested values are the same objects.
        /// Unlike GetConfigValue, it throws when the section is missing.
        /// </summary>
        public Dictionary<string, object?> GetSection(string section)
        {
            if (_configData is not null
                && _configData.TryGetValue(section, out var sectionObj)
                && sectionObj is Dictionary<object, object?> sectionData)
            {
                var result = new Dictionary<string, object?>();
                foreach (var kvp in sectionData)
                {
                    result[kvp.Key.ToString()] = kvp.Value;
                }
                return result;
            }
            else
            {
                throw new KeyNotFoundException($"Section '{section}' not found.");
            }
        }

        /// <summary>
        /// A section that is missing or holds a non-mapping value is replaced by an empty mapping
        /// before the key is set, so a scalar stored under that name is lost. Every call rewrites
        /// the file.
        /// </summary>
        public void SetConfigValue(string section, string key, object? value)
        {
            if (_configData == null)
                _configData = new Dictionary<string, object?>();

            if (!_configData.TryGetValue(section, out var sectionObj) || sectionObj is not Dictionary<object, object?> sectionData)
            {
                sectionData = new Dictionary<object, object?>();
                _configData[section] = sectionData;
            }

            // The key is stored as a string inside the object-keyed dictionary, so string lookups
            // in GetConfigValue still find it.
            sectionData[key] = value;

            SaveConfig();
        }

        /// <summary>
        /// Works like SetConfigValue one level deeper: the section and the subsection are each
        /// created, or replaced by an empty mapping, when missing or not a mapping.
        /// </summary>
        public void SetNestedConfigValue(string section, string subSection, string key, object? value)
        {
            if (_configData == null)
                _configData = new Dictionary<string, object?>();

            if (!_configData.TryGetValue(section, out var sectionObj) || sectionObj is not Dictionary<object, object?> sectionData)
            {
                sectionData = new Dictionary<object, object?>();
                _configData[section] = sectionData;
            }

            if (!sectionData.TryGetValue(subSection, out var subSectionObj) || subSectionObj is not Dictionary<object, object?> subSectionData)
            {
                subSectionData = new Dictionary<object, object?>();
                sectionData[subSection] = subSectionData;
            }

            subSectionData[key] = value;
            SaveConfig();
        }
        /// <summary>
        /// Overwrites config.yml completely with the in-memory data. The writer is closed before
        /// OnConfigChange fires, so handlers that reread the file see the new contents.
        /// </summary>
        private void SaveConfig()
        {
            var serializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();
            using (var writer = new StreamWriter(Path.Combine(programDataPath, "config.yml")))
            {
                serializer.Serialize(writer, _configData);
            }

            OnConfigChange?.Invoke();
        }
    }
}
