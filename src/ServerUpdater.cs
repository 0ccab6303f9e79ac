/*
 * Updates an installed server in steps whose shared state is kept in fields.
 * GetInstalledServerVersion reads the version from the registry. DownloadServerVersionLookup then
 * fetches an XML list of releases keyed by updateID, picks the entry one above the installed one,
 * and stores its version, URL and MD5. DownloadRecommendedVersion fetches and hashes that archive,
 * UnzipRecommendedVersion extracts it, and UpdateDB and InstallMsi work from the extracted folder.
 * InitDbStringBuilder fills the connection builder used by the database methods, including an SMO
 * backup with verification. Most failures are logged through LogMsgEvent and reported as false or
 * null rather than thrown.
 */
using Ionic.Zip;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml;

namespace MoviNeoServerUpdater
{

    public class ServerUpdater
    {

        /// <summary>
        /// Every message is routed through LogMsg to this event; with no subscriber, the message is
        /// dropped.
        /// </summary>
        public delegate void LogMsgHandler(object sender, string msg);
        public event LogMsgHandler LogMsgEvent;

        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE. The constructor swaps in the Wow6432Node path on a
        /// 64-bit OS, and InitDbStringBuilder repeats the same choice locally.
        /// </summary>
        private string m_registryPathLicenseServer = @"Software\MoviNeoLicenseService";
        private Version m_installedServerVersion;
        /// <summary>
        /// Folder beside the executable that receives the lookup XML, the downloaded archive, its
        /// extracted folder and the database backups.
        /// </summary>
        private string m_downloadDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "download");
        /// <summary>
        /// Appended to the update URL for the download and also used as the local file name, so
        /// each run overwrites the previous copy.
        /// </summary>
        private string m_serverVersionLookupFileName = "mneo_server_version_26.xml";
        /// <summary>
        /// Loaded by DownloadServerVersionLookup; every lookup helper below queries it and needs it
        /// loaded first.
        /// </summary>
        private XmlDocument m_serverVersionLookup;

        /// <summary>
        /// This field and the next two are set together from one lookup entry, and cleared together
        /// on each lookup or when it fails.
        /// </summary>
        private Version m_recommendedServerVersion;
        private string m_recommendedServerMd5;
        private string m_recommendedServerUrl;
        /// <summary>
        /// Set by DownloadRecommendedVersion and read by UnzipRecommendedVersion.
        /// </summary>
        private string m_downloadedFile = null;
        private string m_backupFile = null;

        /// <summary>
        /// Set by UnzipRecommendedVersion. UpdateDB, getAdditionalScripts and InstallMsi build
        /// paths from it, so they need the unzip step first.
        /// </summary>
        private string m_extractFolder = null;
        private SqlConnectionStringBuilder m_dbStringBuilder;
        /// <summary>
        /// Written by the backup Complete handler while SqlBackup runs, then returned by BackupDB.
        /// </summary>
        private bool m_dbBackupSuccess = false;

        public Version InstalledServerVersion { get => m_installedServerVersion; set => m_installedServerVersion = value; }
        /// <summary>
        /// Yields an empty string rather than null before any backup path is set.
        /// </summary>
        public string BackupFile { get => m_backupFile ?? string.Empty; set => m_backupFile = value; }
        public SqlConnectionStringBuilder DbStringBuilder { get => m_dbStringBuilder; set => m_dbStringBuilder = value; }

        public ServerUpdater()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                m_registryPathLicenseServer = @"Software\Wow6432Node\MoviNeoLicenseService";
            }
        }

        /// <summary>
        /// Reads the ServerVersion string under the license-server key and parses it, keeping the
        /// result for DownloadServerVersionLookup. A missing key, a missing or non-string value, or
        /// unparsable text gives null. So does a machine without the service named below, even when
        /// the registry holds a version.
        /// </summary>
        public Version GetInstalledServerVersion()
        {
            m_installedServerVersion = null;
            RegistryKey subKey = null;
            try
            {
                // The key is opened with write access although it is only read here; if that
                // access is refused, the exception goes to the catch and the result is null.
                subKey = Registry.LocalMachine.OpenSubKey(m_registryPathLicenseServer, true);

                if (subKey != null)
                {
                    var strVersionOut = subKey.GetValue("ServerVersion", null);
                    // A value stored as any non-string type, such as a DWORD, is ignored.
                    if (strVersionOut != null && strVersionOut.GetType() == typeof(string))
                    {
                        // TryParse sets the field to null on failure, for example for the text
                        // "2.6 beta".
                        Version.TryParse((string)strVersionOut, out m_installedServerVersion);
                    }
                }

                bool serviceFound = false;
                // "." is the local machine; the service name must match exactly, including case.
                foreach (ServiceController tService in ServiceController.GetServices("."))
                {
                    if (tService.ServiceName == "MoviNeoLicenseService")
                    {
                        serviceFound = true;
                    }
                }

                if (!serviceFound)
                {
                    m_installedServerVersion = null;
                    // Thrown only to reach the catch, which appends this text to its own message
                    // and clears the version.
                    throw new Exception("Der Serverdienst ist nicht installiert.");
                }
                if (m_installedServerVersion != null)
                {
                    LogMsg("Installierte Serverversion: " + m_installedServerVersion.ToString());
                }
            }
            catch (Exception ex)
            {
                LogMsg("Installierte Serverversion konnte nicht ermittelt werden.", ex);
                m_installedServerVersion = null;
            }
            finally
            {
                // Closes the key on every path, including the throw above.
                if (subKey != null)
                {
                    subKey.Close();
                }
            }
            return m_installedServerVersion;
        }

        /// <summary>
        /// Returns the update base URL from the registry, normalised to end in a slash so a file
        /// name can be appended. A value ending in /mneoversion.xml loses that name but keeps the
        /// slash, and a value without a trailing slash gets one. A missing key or value, or an
        /// error, yields null.
        /// </summary>
        private string GetUpdateUrl()
        {
            string updateUrl = null;
            RegistryKey subKey = null;
            try
            {
                subKey = Registry.LocalMachine.OpenSubKey(m_registryPathLicenseServer, true);

                if (subKey != null)
                {
                    var strUpdateUrl = subKey.GetValue("updateUrl", null);
                    if (strUpdateUrl != null && strUpdateUrl.GetType() == typeof(string))
                    {
                        updateUrl = (string)strUpdateUrl;

                        if (updateUrl.EndsWith("/mneoversion.xml"))
                        {
                            updateUrl = updateUrl.Replace("mneoversion.xml", string.Empty);
                        }

                        if (!updateUrl.EndsWith("/"))
                        {
                            updateUrl += "/";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMsg("GetUpdateUrl failed.", ex);
                updateUrl = null;
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
            }
            return updateUrl;
        }

        /// <summary>
        /// Needs InstalledServerVersion to be set first; without it, or without an update URL,
        /// nothing is downloaded and null is returned. The recommended fields are cleared up front,
        /// so a failed or empty lookup never leaves values from an earlier call for
        /// DownloadRecommendedVersion.
        /// </summary>
        public Version DownloadServerVersionLookup(out bool moreUpdates)
        {
            moreUpdates = false;
            m_recommendedServerMd5 = null;
            m_recommendedServerVersion = null;
            m_recommendedServerUrl = null;
            try
            {

                if (m_installedServerVersion != null)
                {
                    string updateUrl = GetUpdateUrl();
                    if (!string.IsNullOrWhiteSpace(updateUrl))
                    {
                        updateUrl = updateUrl + m_serverVersionLookupFileName;

                        string tmpFileName = Path.Combine(m_downloadDir, m_serverVersionLookupFileName);
                        // CreateDirectory returns without error when the folder already exists.
                        Directory.CreateDirectory(m_downloadDir);
                        WebClient webclient = new WebClient();

                        webclient.DownloadFile(updateUrl, tmpFileName);

                        m_serverVersionLookup = new XmlDocument();
                        m_serverVersionLookup.Load(tmpFileName);

                        // Targets the entry right after the installed one: if the installed
                        // version is listed with updateID 7, entry 8 is chosen. An unlisted
                        // version makes getUpdateId return -2, so the target becomes -1.
                        int updateId = getUpdateId(m_installedServerVersion) + 1;

                        // With no entry for that ID there is no update, so the fields stay null
                        // and null is returned.
                        if (isUpdateIDValid(updateId))
                        {
                            // True when any entry has a higher ID than the chosen one, for example
                            // entries 8 and 9 after installed 7, so a caller can tell this update
                            // is not the last step.
                            moreUpdates = greaterUpdateIdExists(updateId);
                            m_recommendedServerVersion = getServerVersionFromUpdateID(updateId);
                            m_recommendedServerMd5 = getMD5FromUpdateID(updateId);
                            m_recommendedServerUrl = getUrlFromUpdateID(updateId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any download, XML or parse error in the helpers lands here and clears all three
                // fields.
                m_recommendedServerVersion = null;
                m_recommendedServerMd5 = null;
                m_recommendedServerUrl = null;
                LogMsg("Fehler beim Einlesen der Versionsliste", ex);
            }
            return m_recommendedServerVersion;
        }

        private string getMD5FromUpdateID(int updateID)
        {
            // Matches the updateID attribute against the number as a string, so an attribute
            // written as 08 is not found for 8. If the entry lacks an md5 child, the indexer
            // returns null and InnerText throws to the caller.
            var result = m_serverVersionLookup.SelectSingleNode("/MoviNeoServerLookup/MoviNeoServer[@updateID = '" + updateID.ToString() + "']");
            if (result != null)
            {
                return result.SelectNodes("md5")[0].InnerText;
            }
            return null;
        }

        private string getUrlFromUpdateID(int updateID)
        {
            var result = m_serverVersionLookup.SelectSingleNode("/MoviNeoServerLookup/MoviNeoServer[@updateID = '" + updateID.ToString() + "']");
            if (result != null)
            {
                return result.SelectNodes("url")[0].InnerText;
            }
            return null;
        }

        private Version getServerVersionFromUpdateID(int updateID)
        {
            Version version = null;
            var result = m_serverVersionLookup.SelectSingleNode("/MoviNeoServerLookup/MoviNeoServer[@updateID = '" + updateID.ToString() + "']");
            if (result != null)
            {
                // Version.Parse throws on unparsable text, and the exception reaches the catch in
                // DownloadServerVersionLookup.
                version = Version.Parse(result.SelectNodes("version")[0].InnerText);
            }
            return version;
        }

        private bool greaterUpdateIdExists(int updateID)
        {
            // In XPath 1.0, a > comparison converts both sides to numbers, so this is numeric
            // despite the quotes: for 8, an entry with 10 counts and one with 8 does not.
            var nextNode = m_serverVersionLookup.SelectSingleNode("/MoviNeoServerLookup/MoviNeoServer[@updateID > '" + updateID.ToString() + "']");
            if (nextNode != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool isUpdateIDValid(int nextUpdateID)
        {
            // Same lookup as the getters use, so true here means they will find the node.
            var nextNode = m_serverVersionLookup.SelectSingleNode("/MoviNeoServerLookup/MoviNeoServer[@updateID = '" + nextUpdateID.ToString() + "']");
            if (nextNode != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private int getUpdateId(Version installedServerVersion)
        {
            int updateId = -2;
            // Compares the version text with Version.ToString(), which prints only the parts
            // present: a registry value of 2.6 becomes "2.6" and won't match an entry written as
            // 2.6.0.0.
            var node = m_serverVersionLookup.SelectSingleNode("/MoviNeoServerLookup/MoviNeoServer[version = '" + installedServerVersion.ToString() + "']");
            if (node != null)
            {
                // int.Parse throws if the matched node lacks a numeric updateID attribute; the
                // caller's catch handles it.
                updateId = int.Parse(node.Attributes["updateID"].InnerText);
            }
            return updateId;
        }

        private void LogMsg(string msg, Exception x = null)
        {
            // Copying the delegate first means an unsubscribe on another thread between the check
            // and the call can't leave a null to invoke.
            LogMsgHandler handler = LogMsgEvent;
            if (handler != null)
            {
                // The exception message is appended directly, with no separator.
                handler(this, msg + (x == null ? string.Empty : x.Message));
            }
        }

        /// <summary>
        /// Always replaces the builder with a new one, dropping earlier edits, and loads
        /// connectionString from the registry when present; otherwise the builder stays empty for
        /// the user to fill in. A registry error or a rejected string is logged, and the new
        /// builder is kept.
        /// </summary>
        internal void InitDbStringBuilder()
        {
            m_dbStringBuilder = new SqlConnectionStringBuilder();
            try
            {
                string sRegistryPathLicenseServer = @"Software\MoviNeoLicenseService";
                if (Environment.Is64BitOperatingSystem)
                {
                    sRegistryPathLicenseServer = @"Software\Wow6432Node\MoviNeoLicenseService";
                }

                RegistryKey subKey = Registry.LocalMachine.OpenSubKey(sRegistryPathLicenseServer, true);

                if (subKey != null)
                {
                    var val = subKey.GetValue("connectionString", null);
                    if (val != null && val.GetType() == typeof(string))
                    {
                        m_dbStringBuilder.ConnectionString = (string)val;
                    }
                    subKey.Close();
                }
            }
            catch (Exception ex)
            {
                LogMsg("Datenbank-Zugangsdaten nicht in Registry gefunden.", ex);
            }
        }

        /// <summary>
        /// Downloads the archive of the chosen lookup entry into the download folder, using the
        /// URL's last path segment as the file name, and compares its MD5 with the listed one. The
        /// return value only reports that the download finished. md5Valid reports the match and
        /// stays false if hashing fails. A null URL, when no update was chosen, throws and is
        /// logged as a failed download.
        /// </summary>
        internal bool DownloadRecommendedVersion(out bool md5Valid)
        {
            md5Valid = false;
            bool downloadValid = false;
            try
            {
                m_downloadedFile = Path.Combine(m_downloadDir, Path.GetFileName(m_recommendedServerUrl));

                WebClient webclient = new WebClient();
                webclient.DownloadFile(m_recommendedServerUrl, m_downloadedFile);
                downloadValid = true;

                var computedMd5Hash = GetMNeoHashFromFile(m_downloadedFile);
                // The comparison is exact and ordinal, and the computed hash is lowercase hex, so
                // an uppercase md5 in the lookup never matches.
                if (computedMd5Hash == m_recommendedServerMd5)
                {
                    md5Valid = true;
                }
            }
            catch (Exception ex)
            {
                LogMsg("Fehler beim Download der neuen MoviNeo-Serverversion.", ex);
            }
            return downloadValid;
        }

        internal bool UnzipRecommendedVersion()
        {
            // Drops the last four characters, assuming a .zip extension, so server.zip gives
            // server. With no prior download the field is null, and this throws to the caller
            // because nothing here catches it.
            m_extractFolder = m_downloadedFile.Substring(0, m_downloadedFile.Length - 4);

            return ExtractToFolder(m_downloadedFile, m_extractFolder);
        }

        /// <summary>
        /// Extracts every entry into the folder, replacing files of the same name; files already
        /// there that the archive lacks are kept. Any error, such as a missing or damaged archive,
        /// is logged and gives false.
        /// </summary>
        public bool ExtractToFolder(string archive, string destinationFolder)
        {
            bool extractSuccess = false;
            try
            {
                // Extract the entire ZIP file
                using (ZipFile zip1 = new ZipFile(archive))
                {
                    zip1.ExtractAll(destinationFolder, ExtractExistingFileAction.OverwriteSilently);
                }
                extractSuccess = true;
            }
            catch (Exception ex)
            {
                LogMsg("Fehler beim Enpacken der neuen MoviNeo-Serverversion.", ex);
            }
            return extractSuccess;
        }

        /// <summary>
        /// Returns the file's MD5 as lowercase hex with two characters per byte, so 16 bytes give
        /// 32 characters and the byte 0x0A becomes "0a". A missing file or a read error is logged
        /// and gives null.
        /// </summary>
        public string GetMNeoHashFromFile(string filename)
        {
            try
            {
                FileStream fileStream = new FileStream(filename, FileMode.Open);
                MD5CryptoServiceProvider md = new MD5CryptoServiceProvider();
                byte[] arrbHashValue = md.ComputeHash(fileStream);

                fileStream.Close();

                StringBuilder strHashData = new StringBuilder();

                for (int i = 0; i < arrbHashValue.Length; i++)
                {
                    strHashData.Append(arrbHashValue[i].ToString("x2"));
                }
                return strHashData.ToString();
            }
            catch (Exception ex)
            {
                LogMsg("Fehler beim Erzeugen der MD5-Checksumme für die Datei " + (filename ?? "NULL") + ".", ex);
                return null;
            }
        }

        /// <summary>
        /// Opens a connection with the builder's current settings and asks whether the login is in
        /// the sysadmin server role. connectionOK is set right after Open, so a false return with
        /// connectionOK true means the server was reached but the login lacks that role.
        /// </summary>
        internal bool ValidateFullDbAccess(out bool connectionOK)
        {
            connectionOK = false;
            bool fullAccess = false;

            SqlConnection dbObj = null;
            try
            {
                dbObj = new SqlConnection(m_dbStringBuilder.ConnectionString);

                string query = "SELECT IS_SRVROLEMEMBER('sysadmin');";
                SqlCommand sqlCmd = new SqlCommand(query, dbObj);

                dbObj.Open();
                connectionOK = true;

                var val = sqlCmd.ExecuteScalar();

                dbObj.Close();

                // IS_SRVROLEMEMBER returns 1, 0 or NULL. NULL comes back as DBNull, which is not
                // an int, so only 1 counts.
                if ((val is int) && ((int)val == 1))
                {
                    fullAccess = true;
                }
            }
            catch (Exception ex)
            {
                LogMsg("Fehler beim Testen des Datenbankzugriffs.", ex);
            }
            finally
            {
                // Closes the connection when an exception skipped the Close above.
                if (dbObj != null && dbObj.State == ConnectionState.Open)
                {
                    dbObj.Close();
                }
            }

            return fullAccess;
        }

        /// <summary>
        /// Makes a full backup of the builder's InitialCatalog to a file in the download folder
        /// named catalog_yyMMdd_HH-mm-ss.bak, then reports the flag the Complete handler sets after
        /// verifying the file. The flag is reset first, so a run whose Complete handler never runs
        /// returns false.
        /// </summary>
        internal bool BackupDB()
        {
            m_dbBackupSuccess = false;
            ServerConnection con = null;
            try
            {
                Backup bkpDatabase = new Backup();
                bkpDatabase.CompressionOption = BackupCompressionOptions.Default;
                bkpDatabase.Action = BackupActionType.Database;
                bkpDatabase.Database = m_dbStringBuilder.InitialCatalog;

                //set backup path
                m_backupFile = Path.Combine(m_downloadDir, m_dbStringBuilder.InitialCatalog + "_" + System.DateTime.Now.ToString("yyMMdd_HH-mm-ss") + ".bak");
                BackupDeviceItem bkpDevice = new BackupDeviceItem(m_backupFile, DeviceType.File);
                bkpDatabase.Devices.Add(bkpDevice);

                //connection
                con = new ServerConnection(new SqlConnection(m_dbStringBuilder.ToString()));
                Server smoServer = new Server(con);

                // 0 removes the statement time limit, so a large backup isn't cut off.
                con.StatementTimeout = 0;

                // The handlers are attached to this new Backup object only, so repeated calls
                // don't stack them.
                bkpDatabase.Complete += bkpDatabase_Complete;
                bkpDatabase.PercentComplete += bkpDatabase_PercentComplete;
                bkpDatabase.Information += bkpDatabase_Information;
                // Success comes from the flag that bkpDatabase_Complete sets, not from this call.
                bkpDatabase.SqlBackup(smoServer);
            }
            catch (Exception ex)
            {
                LogMsg("Datenbanksicherung fehlgeschlagen.", ex);
            }
            finally
            {
                // Disconnects the SMO connection on success and failure alike; the connection
                // VerifyBackup opens is a separate one.
                if (con != null && con.IsOpen)
                {
                    con.Disconnect();
                }
            }
            return m_dbBackupSuccess;
        }

        private void bkpDatabase_Information(object sender, ServerMessageEventArgs e)
        {
            // Informational server messages arrive as a SqlError, and only its text is logged.
            LogMsg("Backupinformation: " + e.Error.Message);
        }

        private void bkpDatabase_PercentComplete(object sender, PercentCompleteEventArgs e)
        {
            LogMsg("Forstschritt: " + e.Percent.ToString() + "%");
        }

        private void bkpDatabase_Complete(object sender, ServerMessageEventArgs e)
        {
            // An error class above 0 marks failure; class 0 messages are informational, so they
            // fall through to verification.
            if (e.Error != null && e.Error.Class != 0)
            {
                m_dbBackupSuccess = false;
                LogMsg("Backup fehlgeschlagen." + e.Error.Message + " Errorklasse: " + e.Error.Class.ToString());
                return;
            }

            string errmsg = string.Empty;
            try
            {
                // Verification errors are caught here and turned into a false flag and a log line.
                m_dbBackupSuccess = VerifyBackup(m_backupFile, out errmsg);
            }
            catch (Exception ex)
            {
                m_dbBackupSuccess = false;
                LogMsg("Die Verifizierung des Backups ist fehlgeschlagen.", ex);
            }

            if (m_dbBackupSuccess)
            {
                LogMsg("Datenbank erfolgreich gesichert (" + m_backupFile + ").");
            }
            else
            {
                // When verification reports failure without a message, nothing more is logged.
                if (!string.IsNullOrWhiteSpace(errmsg))
                {
                    LogMsg("Die Verifizierung des Backups ist fehlgeschlagen. " + errmsg);
                }
            }
        }

        /// <summary>
        /// Uses SMO's SqlVerify on the file through a second connection with no statement time
        /// limit. It returns whether the backup set is readable and fills errormsg otherwise.
        /// </summary>
        private bool VerifyBackup(string backupFile, out string errormsg)
        {
            var s = new Server(new ServerConnection(new SqlConnection(m_dbStringBuilder.ToString())));
            s.ConnectionContext.StatementTimeout = 0;
            var restore = new Restore();
            restore.Devices.AddDevice(backupFile, DeviceType.File);

            return restore.SqlVerify(s, out errormsg);
        }

        internal bool UpdateDB()
        {
            bool updateSuccess = false;
            SqlConnection dbObj = null;
            SqlCommand sqlCmd = null;
            SqlTransaction sqlTrans = null;
            try
            {
                var text = File.ReadAllText(m_extractFolder + "\\DB\\mneo_db_script_" + m_recommendedServerVersion.ToString().Replace(".", "_") + ".sql");

                if (string.IsNullOrWhiteSpace(text))
                {
                    throw new Exception("Das Skript zur Datenbankaktualisierung konnte nicht gelesen werden.");
                }

                List<string> sqlProg = getBatches(text);

                List<string> additionalScripts = getAdditionalScripts();

                dbObj = new SqlConnection(m_dbStringBuilder.ToString());
                sqlCmd = new SqlCommand(string.Empty, dbObj);
                // 0 means no time limit for each batch.
                sqlCmd.CommandTimeout = 0;
                dbObj.Open();

                sqlTrans = dbObj.BeginTransaction();
                // Every batch must carry the transaction, because a connection with an open
                // transaction rejects commands that lack it.
                sqlCmd.Transaction = sqlTrans;

                foreach (string batch in sqlProg)
                {
                    sqlCmd.CommandText = batch;
                    sqlCmd.ExecuteNonQuery();
                }

                foreach (string script in additionalScripts)
                {
                    sqlCmd.CommandText = script;
                    sqlCmd.ExecuteNonQuery();
                }

                sqlTrans.Commit();

                dbObj.Close();
                updateSuccess = true;
            }
            catch (Exception ex)
            {

                // sqlTrans is non-null only once the transaction has begun, so errors from reading
                // files or opening the connection skip the rollback.
                if (sqlTrans != null)
                {
                    sqlTrans.Rollback();
                }

                updateSuccess = false;
                LogMsg("Fehler bei der Aktualisierung der Datenbank.", ex);
            }
            finally
            {
                if (dbObj != null && dbObj.State == ConnectionState.Open)
                {
                    dbObj.Close();
                }
            }

            return updateSuccess;
        }

        /// <summary>
        /// Collects files named like the main script plus _1, _2 and so on, stopping at the first
        /// missing number: with _1, _2 and _4 present, only _1 and _2 run. Each file's batches
        /// follow those of the file before it.
        /// </summary>
        private List<string> getAdditionalScripts()
        {
            List<string> scripts = new List<string>();
            for (int i = 1; File.Exists(m_extractFolder + "\\DB\\mneo_db_script_" + m_recommendedServerVersion.ToString().Replace(".", "_") + ".sql_" + i.ToString()); i++)
            {
                string path = m_extractFolder + "\\DB\\mneo_db_script_" + m_recommendedServerVersion.ToString().Replace(".", "_") + ".sql_" + i.ToString();

                var text = File.ReadAllText(path);

                scripts.AddRange(getBatches(text));
            }
            return scripts;
        }

        // A line holding only GO ends a batch; each batch is sent as a command of its own.
        private static List<string> getBatches(string text)
        {
            List<string> batches = new List<string>();
            // Multiline lets ^ and $ match at line breaks, and IgnoreCase also accepts go. Only a
            // line holding nothing but GO and whitespace splits, so a line such as GO 5 stays in
            // its batch. \s* may also span line breaks, absorbing blank lines next to GO.
            // Whitespace-only pieces, such as the part after a final GO, are dropped.
            foreach (string batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(batch))
                {
                    batches.Add(batch);
                }
            }
            return batches;
        }

        /// <summary>
        /// Runs setup.exe from the extracted Server folder and blocks until it exits; only exit
        /// code 0 counts as success. A missing file throws to the caller, because nothing here
        /// catches it.
        /// </summary>
        internal bool InstallMsi()
        {
            Process command = new Process();
            command.StartInfo.FileName = m_extractFolder + "\\Server\\setup.exe";

            command.Start();
            command.WaitForExit();

            return command.ExitCode == 0;
        }

        /// <summary>
        /// Stops the two services in the order shown, then kills processes by name prefix; the
        /// result of killProcess is not used.
        /// </summary>
        internal void KillEmAll()
        {
            StopService("MoviNeoLicenseService");
            StopService("MoviNeoUpdateService");
            killProcess("MoviNeo-Servermanager");
            return;
        }

        /// <summary>
        /// Acts only if a local service with exactly this name exists, and stops it only when it is
        /// Running; other states, such as already stopping, are left alone. WaitForStatus waits up
        /// to two minutes and then throws a timeout exception, which is not caught here.
        /// </summary>
        private void StopService(string name)
        {
            ServiceController sc = new ServiceController();
            foreach (ServiceController tService in ServiceController.GetServices("."))
            {
                if (tService.ServiceName == name)
                {
                    sc.ServiceName = name;
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2));
                    }
                }
            }
        }

        /// <summary>
        /// Kills every process whose name starts with the given text, not just an exact match, and
        /// waits for each to exit; returns whether any process was found.
        /// </summary>
        private bool killProcess(string name)
        {
            bool killed = false;
            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName.StartsWith(name))
                {
                    process.Kill();
                    process.WaitForExit();
                    killed = true;
                }
            }
            return killed;
        }

        //https://docs.microsoft.com/de-de/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
        public static bool IsMinimumNET47()
        {
            // Opens the registry key for the .NET Framework entry.
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).
            OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                // Checks the DWORD value of the 'Release' entry. If it is 460798 or higher,
                // .NET Framework 4.7 or later is installed.
                return ndpKey != null && ndpKey.GetValue("Release") != null && (int)ndpKey.GetValue("Release") >= 460798;
            }
        }

        // Checking the version using >= enables forward compatibility.
        private string CheckFor45PlusVersion(int releaseKey)
        {
            // The checks run from the highest threshold down, so the first hit is the highest
            // version reached: 461000 fails 461308 and passes 460798, giving 4.7.
            if (releaseKey >= 528040)
                return "4.8 or later";
            if (releaseKey >= 461808)
                return "4.7.2";
            if (releaseKey >= 461308)
                return "4.7.1";
            if (releaseKey >= 460798)
                return "4.7";
            if (releaseKey >= 394802)
                return "4.6.2";
            if (releaseKey >= 394254)
                return "4.6.1";
            if (releaseKey >= 393295)
                return "4.6";
            if (releaseKey >= 379893)
                return "4.5.2";
            if (releaseKey >= 378675)
                return "4.5.1";
            if (releaseKey >= 378389)
                return "4.5";
            // This code should never execute. A non-null release key should mean
            // that 4.5 or later is installed.
            return "No 4.5 or later version detected";
        }
    }
}
