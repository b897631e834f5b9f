/*
 * Small static helpers: masking secrets, reading timestamps as UTC, caching the assembly version,
 * reading a WMI property, finding an uninstall registry key by bundle name, wrapping marked paths
 * and building the update folder path. Most strings they compare or emit come from
 * ResourceStrings. GetInstallFolder reads SettingsStore, so Load must have run first.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using Agent;
using Microsoft.Win32;
using nj;

namespace Core.Utilities {
  public static class CoreCommon {
    /// <summary>
    /// The JSON key of a message's command, as every message class names it.
    /// </summary>
    internal const string Com = "command";

    /// <summary>
    /// Keeps at most the first two characters and appends a fixed resource suffix. For example,
    /// "secret" keeps "se" and "a" keeps "a", each followed by that suffix. Null and empty come
    /// back unchanged.
    /// </summary>
    public static string MaskSensitiveString(string value) {
      if (string.IsNullOrEmpty(value)) {
        return value;
      }
      return value.Substring(0, Math.Min(2, value.Length)) + ResourceStrings.BP();
    }

    /// <summary>
    /// Parses with the current culture. A result of Unspecified kind, from text with no offset or
    /// Z, is taken as already UTC, while Local or Utc kinds are converted. Null, empty or
    /// unparsable input gives null instead of throwing.
    /// </summary>
    public static DateTime? ParseUtcDateTime(string dateTimeUtc) {
      try {
        if (!string.IsNullOrEmpty(dateTimeUtc)) {
          var parsedTime = DateTime.Parse(dateTimeUtc);
          parsedTime = parsedTime.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(parsedTime, DateTimeKind.Utc)
            : parsedTime.ToUniversalTime();
          return parsedTime;
        }
      }
      catch (Exception) {
        return null;
      }

      return null;
    }

    private static string _agentVersion;
    internal static string GetAssemblyVersion() {
      if (string.IsNullOrEmpty(_agentVersion)) {
        _agentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      }
      return _agentVersion;
    }

    /// <summary>
    /// Returns the named property of the first object the WMI query yields. A resource fallback
    /// string is returned when there is no object or the value is null.
    /// </summary>
    internal static string GetFirstWmiPropertyValue() {
      var searcher = new ManagementObjectSearcher(
        ResourceStrings.Bp());
      var obj = searcher.Get().Cast<ManagementObject>()
        .Select(p => p.GetPropertyValue(ResourceStrings.cF())).FirstOrDefault();

      if (obj == null) {
        return ResourceStrings.BQ();
      }

      return obj.ToString();
    }

    /// <summary>
    /// Checks the 64-bit view and then the default view of the uninstall key under HKLM. It returns
    /// the first subkey, opened writable, whose named value exactly equals wixBundleName, or null
    /// if none matches; the caller owns the returned key.
    /// </summary>
    internal static RegistryKey FindInstalledProductKey(string wixBundleName) {
      var registryKeys = new System.Collections.Generic.List<RegistryKey>();

      var uninstallKeyValue =
        ResourceStrings.Bq() + ResourceStrings.BR();
      var registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
        .OpenSubKey(uninstallKeyValue);
      registryKeys.Add(registryKey);

      uninstallKeyValue =
        ResourceStrings.Br() + ResourceStrings.BR();
      registryKey = Registry.LocalMachine.OpenSubKey(uninstallKeyValue);
      registryKeys.Add(registryKey);

      using (var registryKeysEnumerator = registryKeys.Where(key => key != null).GetEnumerator()) {
        while (registryKeysEnumerator.MoveNext()) {
          var baseKey = registryKeysEnumerator.Current;
          var appKeys = baseKey.GetSubKeyNames().Select(name => baseKey.OpenSubKey(name, true));
          foreach (var key in appKeys) {
            var bundleCachePath = key?.GetValue(ResourceStrings.BS()) as string;
            if (bundleCachePath != null && bundleCachePath == wixBundleName) {
              return key;
            }
          }
          baseKey.Close();
        }
      }

      return null;
    }

    /// <summary>
    /// When the trimmed text starts and ends with the given markers, wraps it in a resource prefix
    /// and suffix. Otherwise the original input is returned, untrimmed.
    /// </summary>
    internal static string NormalizePath(string quotableString) {
      if (quotableString == null) {
        return null;
      }

      var fixedString = quotableString.Trim();
      if (fixedString.StartsWith(ResourceStrings.Bs()) &&
          fixedString.EndsWith(ResourceStrings.BT())) {
        return ResourceStrings.Bt() + fixedString + ResourceStrings.X();
      }

      return quotableString;
    }

    /// <summary>
    /// Gets the path of the agent's update file directory.
    /// </summary>
    internal static string GetInstallFolder() {
      // Throws when the assembly has no AssemblyCompanyAttribute. The result is ProgramFilesX86,
      // then the company name, then AgentUpdateFolderName.
      var company = ((Attribute.GetCustomAttribute(
          Assembly.GetExecutingAssembly(),
          typeof(AssemblyCompanyAttribute), false
        ) as AssemblyCompanyAttribute) ??
        throw new global::System.Exception(ResourceStrings.ao())).Company;
      return Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        company,
        SettingsStore.GetSettings().AgentUpdateFolderName);
    }
  }
}
