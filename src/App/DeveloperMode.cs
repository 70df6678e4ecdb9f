/*
 * Reads developer-only overrides from environment variables: Enabled is true only when one
 * string-table variable equals a fixed value, and both helpers fall back to the default or false
 * when it is off or reading throws.
 */
using System;

namespace App {
	internal static class DeveloperMode {
		const string DeveloperModeVariable = "DRARANEX_DEVELOPER_MODE";
		public static bool Enabled {
			get {
				try { return Environment.GetEnvironmentVariable(Strings.StringTable.GetString547())==Strings.StringTable.GetString530(); }
				catch { return false; }
			}
		}
		public static string GetEnvOrDefault(string name,string defaultValue) {
			if(!Enabled) return defaultValue;
			try { string value=Environment.GetEnvironmentVariable(name); return string.IsNullOrWhiteSpace(value)?defaultValue:value; }
			catch { return defaultValue; }
		}
		public static bool IsEnvEnabled(string name) {
			if(!Enabled)return false;
			try{return Environment.GetEnvironmentVariable(name)==Strings.StringTable.GetString530();}catch{return false;}
		}
	}
}
