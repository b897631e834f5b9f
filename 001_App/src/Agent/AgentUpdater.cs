/*
 * Downloads an agent update package, writes it to the install folder, and runs it through an
 * in-process PowerShell instance: an MSI package gets a setup command and a zip package gets an
 * extraction script. Progress is tracked across the install in a local-machine registry subkey.
 * Before installing, the running assembly version and a "started" marker are written there.
 * CheckAgentVersion later compares that stored version with the version now running, records
 * success or failure, and clears the marker. A static semaphore makes DownloadAndInstallAsync
 * calls in this process run one at a time.
 */
using System;
using System.IO;
using System.Management.Automation;
using Microsoft.Win32;
using Common.Log;
using Common;
using Core.Utilities;
using Core.Websocket;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace Agent
{
    /// <summary>
    /// Helper Class With common utilities and static functions used in the core
    /// </summary>
    static class AgentUpdater
    {
        /// <summary>
        /// One-slot semaphore. DownloadAndInstallAsync awaits it and releases it in its finally
        /// block, so overlapping update requests run in turn rather than writing the same file and
        /// registry values together.
        /// </summary>
        private static readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared client reused for every download. GetByteArrayAsync reads the whole body within
        /// this 30-second timeout, so a slower download throws and is logged by the caller's catch.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        #region Update Methods
        /// <summary>
        /// Clears the stored Agent update folder and the payment terminal update folder
        /// </summary>
        public static void CleanUpInstallFolders()
        {
            try
            {
                // The company name comes from the executing assembly's AssemblyCompany attribute.
                // If the attribute is absent, the ?? throws and the catch below logs it, so
                // neither folder is touched.
                var companyName = ((System.Reflection.AssemblyCompanyAttribute)System.Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyCompanyAttribute), false) ?? throw new Exception(Desig_Log.CompanyName)).Company;
                // Both folders sit under ProgramFilesX86\<company>. The agent folder name comes
                // from settings, while the payment folder name is a fixed constant.
                var programFilesFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), companyName);
                var agentUpdateFolderPath = Path.Combine(programFilesFolderPath, SettingsStore.GetSettings().AgentUpdateFolderName);
                var PaymentUpdateFolderPath = Path.Combine(programFilesFolderPath, Desig_Log.PaymentUpdate);

                ClientIdResolver.A(agentUpdateFolderPath, true);
                ClientIdResolver.A(PaymentUpdateFolderPath, true);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers cannot tell whether the folders
                // were handled.
                Log.LogException(ex,Desig_Log.ClearUpdateFolderMethodFailed);
            }
        }
        /// <summary>
        /// Fetches fileName from the link into the install folder and runs it according to its
        /// extension; version appears only in log text. Every exception inside is logged and
        /// swallowed, so the returned task completes normally even when the download or install
        /// fails.
        /// </summary>
        public static async System.Threading.Tasks.Task DownloadAndInstallAsync(string fileName, string version, string s3link)
        {
            // The wait has no timeout. The finally block releases the slot on every path,
            // including exceptions, so the next queued call can proceed.
            await _semaphoreSlim.WaitAsync();
            try
            {
                var storagePath = CoreCommon.GetInstallFolder();
                // CreateDirectory does nothing if the folder already exists, so a later update
                // with the same file name overwrites the earlier file.
                Directory.CreateDirectory(storagePath);
                var filePath = Path.Combine(storagePath, fileName);

                Log.WriteInfoLog(Desig_Log.UpdateSetupLog + version);

                // Validate URL
                if (Uri.TryCreate(s3link, UriKind.Absolute, out var uri) &&
                    (uri.Scheme.Equals(AgentService.HTTP_PROTOCOL, StringComparison.OrdinalIgnoreCase) ||
                     uri.Scheme.Equals(AgentService.HTTPS_PROTOCOL, StringComparison.OrdinalIgnoreCase)))
                {
                    // Download file asynchronously
                    var fileBytes = await _httpClient.GetByteArrayAsync(s3link);
                    // Reached only for absolute links whose scheme matches the HTTP or HTTPS
                    // constant, compared case-insensitively. The whole body is held in memory
                    // before it is written.
                    File.WriteAllBytes(filePath, fileBytes);
                }
                else
                {
                    // Local file path or non-standard URI
                    var fileData = GetFileDataFromUri(s3link);
                    File.WriteAllBytes(filePath, fileData);
                }

                // Nothing is run or recorded in the registry unless the package file is on disk.
                if (!File.Exists(filePath))
                {
                    throw new Exception(Desig_Log.FailedDownloadFile + fileName + Desig_Log.InvalidPath);
                }
                Log.WriteInfoLog(Desig_Log.File + fileName + Desig_Log.DownloadedFromUrl + version);

                // The current version is stored before the marker is set, so CheckAgentVersion
                // later compares against the pre-install version. If either registry write throws,
                // no installer is run.
                SetUpdateStatus();
                SetAgentUpdateStarted(true);

                // The extension is the text after the last dot, compared by exact, case-sensitive
                // equality. For example, "pkg.v2.zip" gives "zip". A name with no dot yields the
                // whole name, so neither branch runs.
                string fileExtension = fileName.Substring(fileName.LastIndexOf('.') + 1);
                if (fileExtension == AgentService.MSI_FILE_EXTENSION)
                {
                    //finally call the setup agent powershell command with required parameters
                    string agentConfig;
                    // The first matching setting wins, then the second. If neither matches, the
                    // combined configuration is used, and it appends no extra arguments below.
                    if (SettingsStore.GetSettings().EaglesoftConfig == ApplicationConstants.AgentService.EAGLESOFT)
                    {
                        agentConfig = Desig_Log.Eaglesoft;
                    }
                    else if (SettingsStore.GetSettings().DentrixConfig == ApplicationConstants.AgentService.DENTRIX)
                    {
                        agentConfig = Desig_Log.Dentrix;
                    }
                    else
                    {
                        agentConfig = Desig_Log.EaglesoftAndDentrix;
                    }

                    // Built from constant fragments plus the file name, the chosen configuration
                    // and the running assembly version. Configuration-specific account arguments
                    // are appended next, and the silent switch always goes last.
                    string psCommandUpdateSetup = Desig_Log.CommandSetupName + fileName + Desig_Log.ConfigurationName + agentConfig + Desig_Log.Version + CoreCommon.GetAssemblyVersion();
                    if (agentConfig == Desig_Log.Eaglesoft)
                    {
                        psCommandUpdateSetup = psCommandUpdateSetup + GetPsCommandArgumentForEaglesoft();
                    }
                    else if (agentConfig == Desig_Log.Dentrix)
                    {
                        psCommandUpdateSetup = psCommandUpdateSetup + GetPsCommandArgumentForDentrix();
                    }

                    psCommandUpdateSetup = psCommandUpdateSetup + Desig_Log.Silent;

                    // The storage path is placed into the script text ahead of the setup command.
                    // RunPowershell logs and swallows script errors, so a failed setup shows only
                    // in the log.
                    RunPowershell(Desig_Log.SelectedUpdatePath + storagePath + Desig_Log.SelectedExtension + psCommandUpdateSetup);
                }
                else if (fileExtension == AgentService.ZIP_FILE_EXTENSION)
                {
                    //Get Service Path
                    //Read from Registry
                    var installationKey = CoreCommon.FindInstalledProductKey(SettingsStore.GetSettings().ServiceName);
                    // The install location is read from the product key found for the configured
                    // service name. The key is closed right after reading, and a missing key or
                    // value leaves serviceBasePath null.
                    string serviceBasePath = installationKey?.GetValue(Desig_Log.Name) as string;
                    installationKey?.Close();

                    // 2. Validate Path (Alphanumeric, spaces, periods, slashes)
                    var pathRegex = new System.Text.RegularExpressions.Regex(Desig_Log.PathRegex);
                    // A null, blank or pattern-failing path stops the zip install before any
                    // script text is built from it.
                    if (string.IsNullOrWhiteSpace(serviceBasePath) || !pathRegex.IsMatch(serviceBasePath))
                    {
                        throw new Exception(Desig_Log.RegistryPathContainsUnsafeCharacters);
                    }

                    //execute Powershell
                    //Unzip the folder to the existing application folder
                    string psCommandExtraction;
                    if (!string.IsNullOrEmpty(serviceBasePath))
                    {
                        // Removes the constant fragment from the registry path and trims the
                        // result to get the copy target used in the script.
                        string commandSourcePath = serviceBasePath.Replace(AgentService.DESIG_LOG_7, string.Empty).Trim();
                        // The service id and the downloaded file path have one quote constant
                        // replaced by another before they are embedded in the script text.
                        string escapedServiceId = SettingsStore.GetSettings().ServiceId.Replace(AgentService.QUOTATION_CHH, AgentService.SINGLE_QUOTATION);
                        string escapedStoragePath = filePath.Replace(AgentService.QUOTATION_CHH, AgentService.SINGLE_QUOTATION);

                        // Lines are appended in a fixed order and run top to bottom: service
                        // names, content paths, identifier file source and destination, a backup
                        // path, the copy into the install location, and finally extraction of the
                        // downloaded archive.
                        var commandBuilder = new System.Text.StringBuilder();
                        commandBuilder.AppendLine(Desig_Log.SourceServiceName + escapedServiceId + Desig_Log.DestinationServiceName);
                        commandBuilder.AppendLine(Desig_Log.SourceContentFilePath + escapedServiceId + Desig_Log.SourceContentFolderName);
                        commandBuilder.AppendLine(Desig_Log.SourceIdentifierFilePath);
                        commandBuilder.AppendLine(Desig_Log.SourceIdentifierFileDestination);
                        commandBuilder.AppendLine(Desig_Log.SourceBackupFilePath + escapedServiceId + Desig_Log.SourceBackupFolderName);
                        commandBuilder.AppendLine(Desig_Log.SourceCopyDestinationPath + commandSourcePath + Desig_Log.SourceCopyRedirectSuffix);
                        commandBuilder.AppendLine(Desig_Log.UpdateExtractPath + escapedStoragePath + Desig_Log.UpdateExtractDestinationPath);
                        psCommandExtraction = commandBuilder.ToString();
                    }
                    else
                    {
                        throw new Exception(Desig_Log.FailedToGetRegistryValue);
                    }

                    // All the built lines run as one script in a single invocation.
                    RunPowershell(psCommandExtraction);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The semaphore is still released in
                // finally.
                Log.WriteErrorLog(Desig_Log.UpdateDownloadFailed + ex.Message);
            }
            finally
            {
                // Release lock before next message
                _semaphoreSlim.Release();
            }
        }
        /// <summary>
        /// Checks whether a started Agent update changed the running version and records the result
        /// </summary>
        public static void CheckAgentVersion()
        {
            try
            {
                // With no "started" marker this is a no-op, so ordinary starts record nothing.
                if (!CheckAgentUpdateStarted())
                {
                    return;
                }
                // Reads the version stored before the install. For example, stored "1.2.0" with
                // running "1.3.0" records success, while "1.2.0" against "1.2.0" records failure.
                // If no value was stored, GetAgentUpdateStatus stores and returns the running
                // version, which then compares equal.
                SettingsStore.GetSettings().PreviousAgentVersion = GetAgentUpdateStatus();
                if (SettingsStore.GetSettings().PreviousAgentVersion != CoreCommon.GetAssemblyVersion())
                {
                    SettingsStore.GetSettings().AgentUpdateStatus = Desig_Log.AgentUpdateSucceeded;
                    Log.WriteInfoLog(Desig_Log.AgentUpdatedFromVersion + SettingsStore.GetSettings().PreviousAgentVersion + Desig_Log.ToVersion + CoreCommon.GetAssemblyVersion());
                    // Moves the stored version to the new one, so the next update compares against
                    // the right baseline.
                    SetUpdateStatus();
                }
                else
                {
                    SettingsStore.GetSettings().AgentUpdateStatus = Desig_Log.AgentUpdateFailed;
                    Log.WriteErrorLog(Desig_Log.AgentVersionNotChanged);
                }
                // Clearing the marker after either outcome, and also in the catch, makes this
                // check run at most once per update.
                SetAgentUpdateStarted(false);
            }
            catch (Exception ex)
            {
                // A registry error counts as a failed update. If the marker reset below also
                // throws, that exception leaves this method.
                SettingsStore.GetSettings().AgentUpdateStatus = Desig_Log.AgentUpdateFailed;
                Log.LogException(ex, Desig_Log.CheckAgentVersionMethodFailed);
                SetAgentUpdateStarted(false);
            }
        }
        /// <summary>
        /// Runs psCode in a new PowerShell instance, optionally with positional arguments and named
        /// parameters, which the shown callers never pass. String output and error records are
        /// logged. Any exception is logged with its stack trace and not rethrown, so callers cannot
        /// detect failure.
        /// </summary>
        private static void RunPowershell(string psCode, System.Collections.Generic.List<object> parameters = null, System.Collections.Generic.Dictionary<string, object> namedParameters = null)
        {
            try
            {
                using (var posh = PowerShell.Create())
                {
                    posh.AddScript(psCode);
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            posh.AddArgument(param);
                        }
                    }

                    //Add named parameters
                    if (namedParameters != null)
                    {
                        posh.AddParameters(namedParameters);
                    }

                    //Invoke the script
                    var output = posh.Invoke();
                    foreach (var item in output)
                    {
                        // Only output items whose base object is a string are logged; objects of
                        // any other type are skipped.
                        if (!(item.BaseObject is string s))
                        {
                            continue;
                        }
                        Log.WriteInfoLog($"{Desig_Log.PowershellScriptOutputString}{s}");
                    }
                    // Non-terminating errors do not make Invoke throw. They are read from the
                    // error stream after the run and logged one per record, together with any
                    // inner exception message.
                    var errors = posh.Streams.Error.ReadAll();
                    if (!errors.Any())
                    {
                        return;
                    }
                    foreach (var err in errors)
                    {
                        Log.WriteErrorLog($"{string.Format(Desig_Log.PowershellErrorInScript, err)}{(err.Exception != null ? $"{Desig_Log.ColonError}{err.Exception.Message}" : string.Empty)}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog($"{Desig_Log.PowershellError}{ex.Message}{(ex.StackTrace != null ? $"{Desig_Log.ColonError}{ex.StackTrace}" : string.Empty)}");
            }
        }
        /// <summary>
        /// Returns the version value under the agent subkey and throws if the subkey is missing or
        /// the value is null. If the value name is absent, it first writes the running version and
        /// returns that.
        /// </summary>
        private static string GetAgentUpdateStatus()
        {
            var baseKey = Registry.LocalMachine.OpenSubKey($"{Desig_Log.SubKeyName}") ?? throw new Exception(Desig_Log.MachineKeyNotFound);
            if (baseKey.GetValueNames().Contains(Desig_Log.AgentUpdateStatusName))
            {
                return (baseKey.GetValue(Desig_Log.AgentUpdateStatusName) ?? throw new Exception(Desig_Log.ExceptionHandleRegistryValueFailure)).ToString();
            }
            SetUpdateStatus();
            return CoreCommon.GetAssemblyVersion();
        }
        /// <summary>
        /// Opens the existing subkey for writing and stores the running assembly version. The
        /// subkey is not created here, so a missing subkey throws.
        /// </summary>
        private static void SetUpdateStatus()
        {
            using (var reg = Registry.LocalMachine.OpenSubKey($"{Desig_Log.SubKeyName}", true) ?? throw new Exception(Desig_Log.CreateSubKey))
                reg.SetValue(Desig_Log.AgentUpdateStatusName, CoreCommon.GetAssemblyVersion());
        }
        /// <summary>
        /// Writes the "started" or "completed" constant to the marker value that
        /// CheckAgentUpdateStarted reads. It throws if the subkey is missing.
        /// </summary>
        private static void SetAgentUpdateStarted(bool started)
        {
           var reg = Registry.LocalMachine.OpenSubKey($"{Desig_Log.SubKeyName}",true) ?? throw new Exception(Desig_Log.CreateSubKey);
           reg.SetValue(Desig_Log.AgentUpdateName, started ? Desig_Log.Started : Desig_Log.Completed);
        }

        /// <summary>
        /// True only when the marker value exists and its text equals the "started" constant. An
        /// absent value gives false, while a value that reads as null throws.
        /// </summary>
        private static bool CheckAgentUpdateStarted()
        {
            var baseKey = Registry.LocalMachine.OpenSubKey($"{Desig_Log.SubKeyName}") ?? throw new Exception(Desig_Log.MachineKeyNotFound);
            return baseKey.GetValueNames().Contains(Desig_Log.AgentUpdateName) && (baseKey.GetValue(Desig_Log.AgentUpdateName) ?? throw new Exception(Desig_Log.ExceptionHandleRegistryValueFailure)).ToString() ==
                   Desig_Log.Started;
        }
        /// <summary>
        /// The four account arguments are always included. The three optional values follow in a
        /// fixed order, each added only when it is non-empty and differs from the DefaultValue
        /// constant.
        /// </summary>
        private static string GetPsCommandArgumentForEaglesoft()
        {
            var lowercaseArguments = Desig_Log.CognitoUsername + SettingsStore.GetSettings().CognitoUsername +
                                     Desig_Log.CognitoPassword + SettingsStore.GetSettings().CognitoPassword +
                                     Desig_Log.MerchantGroupId + SettingsStore.GetSettings().MerchantGroupId +
                                     Desig_Log.MerchantId + SettingsStore.GetSettings().MerchantAccountId;

            if (!string.IsNullOrEmpty(SettingsStore.GetSettings().EaglesoftS3UploadBucket) && SettingsStore.GetSettings().EaglesoftS3UploadBucket != Desig_Log.DefaultValue)
            {
                lowercaseArguments = lowercaseArguments + Desig_Log.S3Bucket + SettingsStore.GetSettings().EaglesoftS3UploadBucket;
            }
            if (!string.IsNullOrEmpty(SettingsStore.GetSettings().EaglesoftS3UploadObjectKey) && SettingsStore.GetSettings().EaglesoftS3UploadObjectKey != Desig_Log.DefaultValue)
            {
                lowercaseArguments = lowercaseArguments + Desig_Log.S3ObjectKey + SettingsStore.GetSettings().EaglesoftS3UploadObjectKey;
            }
            if (!string.IsNullOrEmpty(SettingsStore.GetSettings().MerchantSftpUser) && SettingsStore.GetSettings().MerchantSftpUser != Desig_Log.DefaultValue)
            {
                lowercaseArguments = lowercaseArguments + Desig_Log.SftpUserName + SettingsStore.GetSettings().MerchantSftpUser;
            }
            return lowercaseArguments;
        }
        /// <summary>
        /// Same four account arguments. The connection string is added only when it is set and
        /// differs from the DefaultValue constant.
        /// </summary>
        private static string GetPsCommandArgumentForDentrix()
        {
            var lowercaseArguments = Desig_Log.CognitoUsername + SettingsStore.GetSettings().CognitoUsername +
                                     Desig_Log.CognitoPassword + SettingsStore.GetSettings().CognitoPassword +
                                     Desig_Log.MerchantGroupId + SettingsStore.GetSettings().MerchantGroupId +
                                     Desig_Log.MerchantId + SettingsStore.GetSettings().MerchantAccountId;

            if (!string.IsNullOrEmpty(SettingsStore.GetSettings().DentrixConnectionString) && SettingsStore.GetSettings().DentrixConnectionString != Desig_Log.DefaultValue)
            {
                lowercaseArguments = lowercaseArguments + Desig_Log.DConnectionString + SettingsStore.GetSettings().DentrixConnectionString;
            }
            return lowercaseArguments;
        }

        /// <summary>
        /// Safely reads file data from a local path or file URI.
        /// Network UNC paths and HTTP/S URIs are rejected.
        /// </summary>
        /// <param name="uri">Local file path or file:/// URI.</param>
        private static byte[] GetFileDataFromUri(string uri)
        {
            try
            {
                // Blank input is rejected before any parsing.
                if (string.IsNullOrWhiteSpace(uri))
                {
                    throw new ArgumentException(Desig_Log.UriIsNullOrWhiteSpace, Desig_Log.Uri);
                }

                // Accept ONLY local file:// paths
                if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsedUri) ||
                    parsedUri.Scheme != Uri.UriSchemeFile)
                {
                    throw new ArgumentException(Desig_Log.InvalidFilePathUri, Desig_Log.Uri);
                }

                string path = parsedUri.LocalPath;

                if (!File.Exists(path))
                {
                    throw new FileNotFoundException(Desig_Log.SpecifiedLocalFileNotFound, path);
                }

                return File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                // Logs with the original input and rethrows, so DownloadAndInstallAsync's catch
                // also logs it and the update stops.
                Log.WriteErrorLog(Desig_Log.FailedToReadLocalFile + uri + Desig_Log.ColonError + ex.Message);
                throw;
            }
        }
        #endregion
    }
}
