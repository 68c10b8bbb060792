/*
 * Holds settable details about a disabled plugin: its name, description, version, type, source
 * path, manual-registration flag and the time it was disabled.
 */
using System;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Interfaces
{
    public class DisabledPluginInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Version { get; set; } = "";
        public string Type { get; set; } = "";
        /// <summary>
        /// Defaults to the UTC time of construction unless assigned.
        /// </summary>
        public DateTime DisabledAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Has no default, so it stays null until set.
        /// </summary>
        public string SourcePath { get; set; }  // Path to DLL
        public bool IsManuallyRegistered { get; set; }
    }
}
