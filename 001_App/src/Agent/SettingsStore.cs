using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using Common.Encryption;
using Common.Log;
using Microsoft.Win32;
using nj;

namespace Agent {
  /// <summary>
  /// Owns the single settings instance and keeps the encrypted file next to the executing assembly
  /// in step with it.
  /// </summary>
  internal static class SettingsStore {
    private static readonly string ConfigFile = Path.Combine(
      Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? throw new global::System.Exception(
      ResourceStrings.BO()),
      ResourceStrings.Bo()
    );

    /// <summary>
    /// One permit serializes file writes, so saves triggered from different threads never
    /// interleave on the file.
    /// </summary>
    private static readonly SemaphoreSlim ConfigFileSaveSemaphore = new SemaphoreSlim(1, 1);

    public static AgentSettings GetSettings() => _config ?? throw CreateNullConfigException();
    private static AgentSettings _config;

    public static void Load() {
      try {
        // A plain-text file found at startup is encrypted in place first, so the read below always
        // decrypts.
        if (!Encryption.IsFileRhEncrypted(ConfigFile)) {
          Encryption.RhEncryptFile(ConfigFile, GetConfigurationPassword());
        }
        // Parse always returns an object; the null check only guards the assignment form.
        _config = AgentSettings.Parse(Encryption.ReadRhEncryptedFile(ConfigFile, GetConfigurationPassword())) ?? throw CreateNullConfigException();

        // Watch for config changes to write to our encrypted config file
        GetSettings().Changed += OnConfigChanged;

        // A missing or reserved Agent Uuid is replaced with the device's machine guid
        if (string.IsNullOrEmpty(GetSettings().AgentUuid) ||
            GetSettings().AgentUuid ==
            ResourceStrings.Bl()) {
          // This assignment raises Changed, which happens after subscribing, so the new UUID is
          // written to the file at once.
          GetSettings().AgentUuid = GetMachineGuid().ToString();
        }
      }
      catch (global::System.Exception ex) {
        Log.LogException(ex, ResourceStrings.BM());
        throw; // This type of error should cause the service to fail to start
      }
    }

    private static void OnConfigChanged(object sender, global::System.EventArgs e) {
      // Each change rewrites the whole file from ToConfigText, not just the changed setting.
      ConfigFileSaveSemaphore.Wait();
      try {
        Encryption.WriteRhEncryptedFile(ConfigFile, GetSettings().ToConfigText(), GetConfigurationPassword());
      }
      finally {
        ConfigFileSaveSemaphore.Release();
      }
    }

    /// <summary>
    /// The key combines the machine GUID with a value read through WMI, so the file decrypts only
    /// on the machine and disk that wrote it; replacing either one makes the stored file
    /// unreadable.
    /// </summary>
    private static string GetConfigurationPassword() {
      var machineGuid = GetMachineGuid().ToString();
      var diskSerial =
        new ManagementObject(ResourceStrings.BK())[
            ResourceStrings.Bk()].ToString();

      if (string.IsNullOrEmpty(machineGuid) || string.IsNullOrEmpty(diskSerial)) {
        throw new global::System.Exception(ResourceStrings.BL());
      }

      return machineGuid + diskSerial;
    }

    /// <summary>
    /// Find or create a machine guid identifying this machine.
    /// </summary>
    /// <returns>The unique Guid to identify this machine</returns>
    private static Guid GetMachineGuid() {
      // Create the subkey if it is missing
      if (Registry.LocalMachine.OpenSubKey(ResourceStrings.aV()) == null) {
        // Writing under LocalMachine needs administrative rights; without them these registry
        // calls throw and Load fails.
        Registry.LocalMachine.CreateSubKey(ResourceStrings.aV());
      }

      var registryKey = Registry.LocalMachine.OpenSubKey(ResourceStrings.aV()) ??
                        throw new global::System.Exception(ResourceStrings.av());

      if (registryKey.GetValueNames().Contains(ResourceStrings.Bm())) {
        var guidString = (registryKey.GetValue(ResourceStrings.Bm()) ?? throw new global::System.Exception(
          ResourceStrings.BN()))
          .ToString();

        // A stored value that is not a valid GUID throws here, which makes Load fail.
        return Guid.Parse(guidString);
      }

      // First time setting up this machine, create a new guid
      var guid = Guid.NewGuid();
      (Registry.LocalMachine.OpenSubKey(ResourceStrings.aV(),
        true) ?? throw new global::System.Exception(ResourceStrings.aX())).SetValue(
          ResourceStrings.Bm(), guid);

      return guid;
    }

    private static global::System.InvalidOperationException CreateNullConfigException() {
      return new global::System.InvalidOperationException(
        ResourceStrings.Bn());
    }
  }
}
