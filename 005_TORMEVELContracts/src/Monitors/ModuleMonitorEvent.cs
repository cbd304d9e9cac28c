/*
 * Describes a tree of monitored modules reported by one source. Each Module carries named status
 * values, each with a warning level, and can nest further modules through submodules to any depth.
 * The constructor stamps timestamp with the current UTC time, so the value records when the event
 * object was built.
 */
using System;
using JsonSubTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TORMEVEL.Contracts.Monitors
{
    public class ModuleMonitorEvent: IMonitorEvent
    {
        public string sourceType { get; set; } // "KioskHost", "RestaurantHost"
        public string sourceId { get; set; } // StoreId
        public Module[] modules { get; set; }

        public DateTimeOffset timestamp { get; set; }

        public string deviceIp { get; set; }
        public string hostName { get; set; }
        public int storeId { get; set; }

        public ModuleMonitorEvent(string sourceType, string sourceId, Module[] modules)
        {
            this.sourceType = sourceType;
            this.sourceId = sourceId;
            this.modules = modules;
            this.timestamp = DateTimeOffset.UtcNow;
        }

        public class Module
        {
            public DateTimeOffset timestamp { get; set; }

            public string sourceType { get; set; } // "KioskHost", "RestaurantHost"
            public string sourceId { get; set; } // StoreId
            public string heartbeatIsMissing { get; set; }

            public status[] statuses { get; set; }

            public class status
            {
                public string statusName { get; set; }
                public string statusValue { get; set; }

                /// <summary>
                /// StringEnumConverter writes the level as its member name, such as "warning"
                /// instead of 1, so renaming a WarningLevel member changes the JSON it produces.
                /// </summary>
                [JsonConverter(typeof(StringEnumConverter))]
                public WarningLevel warningLevel { get; set; }
            }

            public Module[] submodules { get; set; }
        }
    }
}
