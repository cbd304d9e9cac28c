/*
 * Builds a map from each type in the assembly that defines DesiredKioskSettings to the value of
 * that type's public string constant named IoTHubPropertyName. The map is built by reflection
 * once, in the static constructor. GetIoTHubPropertyNameFor then reads this shared, never-changing
 * map. Types outside that assembly, and types without the constant, are not in the map.
 */
using TORMEVEL.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TORMEVEL.IoTHub
{
    public static class ContractHelper
    {
        private static readonly Dictionary<Type, string> _settingsTypeToIotHubPropertyNameDictionary;

        static ContractHelper()
        {
            try
            {
                //can throw
                _settingsTypeToIotHubPropertyNameDictionary = new Dictionary<Type, string>();
                // FlattenHierarchy also returns public constants from base classes, so a subclass
                // maps to its base's name. IsLiteral with not IsInitOnly keeps only const fields
                // and drops static readonly ones.
                foreach (var type in typeof(DesiredKioskSettings).Assembly.GetTypes()
                    .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy), (type, staticField) => new { type, staticField })
                    .Where(ae => ae.staticField.IsLiteral && !ae.staticField.IsInitOnly)
                    .Where(ae => ae.staticField.FieldType == typeof(string))
                    .Where(ae => ae.staticField.Name.Equals("IoTHubPropertyName"))
                    .Select(ae => new
                    {
                        Type = ae.type,
                        PropertyName = (string)ae.staticField.GetValue(ae.type)
                    }))
                    _settingsTypeToIotHubPropertyNameDictionary.Add(type.Type, type.PropertyName);
            }
            catch (ReflectionTypeLoadException ex)
            {
                var sb = new StringBuilder();
                // Each loader message is followed by the fusion log when a missing file gave one,
                // then by a blank line.
                foreach (Exception exSub in ex.LoaderExceptions)
                {
                    sb.AppendLine(exSub.Message);
                    if (exSub is System.IO.FileNotFoundException exFileNotFound)
                    {
                        if (!string.IsNullOrEmpty(exFileNotFound.FusionLog))
                        {
                            sb.AppendLine("Fusion Log:");
                            sb.AppendLine(exFileNotFound.FusionLog);
                        }
                    }
                    sb.AppendLine();
                }
                // This is thrown from a static constructor, so callers see it as a
                // TypeInitializationException, and every later use of ContractHelper fails the
                // same way.
                throw new Exception(sb.ToString(), ex);
            }
        }

        public static string GetIoTHubPropertyNameFor<T>()
        {
            var type = typeof(T);
            // For example, asking for a type from another assembly always ends here, even if it
            // declares the constant.
            if (!_settingsTypeToIotHubPropertyNameDictionary.ContainsKey(type))
                throw new ArgumentException($"There is no IoTHubPropertyName public constant on type {type.FullName}");
            return _settingsTypeToIotHubPropertyNameDictionary[type];
        }
    }
}
