/*
 * Handles the local side of activation and deactivation. It calls LicenseApiClient, checks the
 * returned token, and stores or deletes a token file in a folder under common application data,
 * falling back to the user's personal folder. Each public operation returns null on success, or a
 * one-item tuple holding an error message on failure, so callers test for null rather than catch
 * exceptions. ActivateLicense creates the empty file before contacting the server, so a folder or
 * write problem is reported before any server call. FindLicenseFile and CreateLicenseFile use the
 * same folder lookup.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Bridge.Licensing.Core;
using Bridge.Licensing.Core.Entities;
using File = System.IO.File;

namespace Bridge.Licensing.Internal
{
    /// <summary>
    /// Manages license activation and the local license file.
    /// </summary>
    internal class LicenseManager
    {
        private const string DbFileName = "license.dat";

        /// <summary>
        /// Activates the license.
        /// </summary>
        /// <param name="activationCode">The activation code.</param>
        public System.Tuple<string> ActivateLicense(string activationCode)
        {
            FileInfo infoFile;
            try
            {
                infoFile = CreateLicenseFile();
            }
            catch (Exception e)
            {
                return Tuple.Create(ResourceStrings.R() + e.Message + ResourceStrings.a());
            }

            var api = new LicenseApiClient();
            // The machine id is a DPAPI-protected blob from MachineProtection, and it is compared
            // with the MachineId inside the returned token after verification.
            var machineId = MachineProtection.ProtectMachineToken();
            var machineName = Environment.MachineName;

            var activateResponse = api.Activate(activationCode, machineId, machineName);

            // A failed server response carries its message in Error, and that message is returned
            // unchanged.
            if (!activateResponse.Success)
            {
                return Tuple.Create(activateResponse.Error);
            }

            try
            {
                // The token must verify against the public key and carry the same MachineId that
                // was sent. Any exception from decoding or verifying becomes one generic error
                // message instead of propagating.
                var token = JwtCodec.Verify<AccessToken>(activateResponse.Data.Token, Bridge.Licensing.Core.SharedConstants.PublicJwtSignatureKey);
                if (token.MachineId != machineId)
                {
                    return Tuple.Create(ResourceStrings.r());
                }
            }
            catch
            {
                return Tuple.Create(ResourceStrings.S());
            }

            try
            {
                // The token is written only after it verifies. If this write fails, the file
                // created earlier stays empty.
                WriteLicenseFile(activateResponse.Data.Token, infoFile);
            }
            catch (Exception e)
            {
                return Tuple.Create(ResourceStrings.s() + e.Message + ResourceStrings.a());
            }

            return null;
        }

        /// <summary>
        /// Deactivates the license.
        /// </summary>
        /// <param name="activationCode">The activation code.</param>
        public System.Tuple<string> DeactivateLicense(string activationCode)
        {
            var api = new LicenseApiClient();
            // Deactivation needs both Success and Data true. A response with Success true and Data
            // false is reported as its own error.
            var deactivateResponse = api.DeactivateByCode(activationCode);

            if (!deactivateResponse.Success)
            {
                return Tuple.Create(deactivateResponse.Error);
            }
            else
            {
                if (!deactivateResponse.Data)
                {
                    return Tuple.Create(ResourceStrings.T());
                }
            }

            try
            {
                // The local file is removed only after the server confirms. A missing file or a
                // failed delete still counts as success, because the server side is already done.
                var fileInfo = FindLicenseFile();
                if (fileInfo == null)
                {
                    // Safe to ignore, file not found, hence license not applied yet anyway
                }
                else
                {
                    fileInfo.Delete();
                }
            }
            catch
            {
                // May have already been deleted
            }

            return null;
        }

        /// <summary>
        /// Deactivates the license stored on disk.
        /// </summary>
        public System.Tuple<string> DeactivateStoredLicense()
        {
            var api = new LicenseApiClient();
            var token = default(string);
            FileInfo infoFile;

            try
            {
                // Unlike DeactivateLicense, a missing file is an error here, because the stored
                // token is the only input to send.
                infoFile = FindLicenseFile();
                if (infoFile == null)
                {
                    return Tuple.Create(ResourceStrings.t());
                }

                var binData = File.ReadAllBytes(infoFile.FullName);
                // The token is the file's raw UTF-8 content, exactly as WriteLicenseFile stored
                // it.
                token = Encoding.UTF8.GetString(binData);
            }
            catch (Exception e)
            {
                return Tuple.Create(ResourceStrings.f() + e.Message + ResourceStrings.a());
            }

            var deactivateResponse = api.DeactivateByToken(token);

            if (!deactivateResponse.Success)
            {
                return Tuple.Create(deactivateResponse.Error);
            }
            else
            {
                if (!deactivateResponse.Data)
                {
                    return Tuple.Create(ResourceStrings.T());
                }
            }

            try
            {
                infoFile.Delete();
            }
            catch
            {
                // May have already been deleted
            }

            return null;
        }

        /// <summary>
        /// Gets the license file.
        /// </summary>
        public FileInfo FindLicenseFile()
        {
            // The common application data folder is tried first. Only the personal-folder lookup
            // may throw, so a failure there reaches the caller. The first file matching the
            // resource pattern is returned, or null if there is none.
            var dInfo = GetCustomerInfoFolder(Environment.SpecialFolder.CommonApplicationData, false) ?? GetCustomerInfoFolder(Environment.SpecialFolder.Personal, true);
            var file = dInfo.GetFiles(ResourceStrings.U(), SearchOption.TopDirectoryOnly).FirstOrDefault();
            return file;
        }

        /// <summary>
        /// Creates an empty license file.
        /// </summary>
        public FileInfo CreateLicenseFile()
        {
            // Uses the same folder order as FindLicenseFile, and the same resource string as both
            // file name and search pattern, so the file created here is the one found later.
            var dInfo = GetCustomerInfoFolder();
            var file = Path.Combine(dInfo.FullName, ResourceStrings.U());
            // Writing an empty string creates the file or truncates an existing one, so any
            // previously stored token is cleared at the start of activation.
            File.WriteAllText(file, string.Empty);
            return new FileInfo(file);
        }

        /// <summary>
        /// Writes the provided content to the license file.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="file">The file.</param>
        public void WriteLicenseFile(string content, FileInfo file)
        {
            File.WriteAllBytes(file.FullName, Encoding.UTF8.GetBytes(content));
        }

        private static DirectoryInfo GetCustomerInfoFolder()
        {
            var dInfo = GetCustomerInfoFolder(Environment.SpecialFolder.CommonApplicationData, false) ?? GetCustomerInfoFolder(Environment.SpecialFolder.Personal, true);
            return dInfo;
        }

        /// <summary>
        /// Gets the license folder.
        /// </summary>
        /// <param name="spec">The spec.</param>
        /// <param name="onFailThrow">If set to true, rethrow on failure.</param>
        private static DirectoryInfo GetCustomerInfoFolder(Environment.SpecialFolder spec, bool onFailThrow)
        {
            var app = Environment.GetFolderPath(spec);
            // The folder name comes from the same resource string that MachineProtection uses as
            // its machine id text.
            var customer = Path.Combine(app, ResourceStrings.q());

            try
            {
                // Creates the folder when it is absent. When onFailThrow is false, any error
                // yields null so the caller can fall back to the next folder.
                return Directory.Exists(customer)
                    ? new DirectoryInfo(customer)
                    : Directory.CreateDirectory(customer);
            }
            catch
            {
                if (onFailThrow)
                {
                    throw;
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
