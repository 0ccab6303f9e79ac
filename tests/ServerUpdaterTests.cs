using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Ionic.Zip;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoviNeoServerUpdater.Tests
{
    /// <summary>
    /// Runs ServerUpdater the way MainWindow does. Mono keeps a registry of its own, so the values
    /// the code reads are set here and put back after each test.
    /// </summary>
    public class ServerUpdaterTests : IDisposable
    {
        /// <summary>
        /// On a 64-bit system the values go under Wow6432Node, the 32-bit view of the HKLM software
        /// keys, so that they land in the key the updater reads.
        /// </summary>
        private static readonly string LicenseKey = Environment.Is64BitOperatingSystem ? @"Software\Wow6432Node\MoviNeoLicenseService" : @"Software\MoviNeoLicenseService";
        /// <summary>
        /// Downloaded and extracted packages land here, beside the assembly, so Dispose deletes the
        /// folder after each test.
        /// </summary>
        private readonly string m_downloadDir = Path.Combine(Path.GetDirectoryName(typeof(ServerUpdater).Assembly.Location), "download");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty server folder.
        /// </summary>
        private readonly string m_serverDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly List<RegistryValue> m_registryValues = new List<RegistryValue>();
        private readonly List<string> m_log = new List<string>();

        public ServerUpdaterTests()
        {
            Directory.CreateDirectory(m_serverDir);
        }

        public void Dispose()
        {
            // Restoring in reverse order matters when one value is set twice. Across three Search
            // calls, the first RegistryValue for updateUrl saved the original and the later ones
            // saved test URLs. Undoing newest first leaves the original in place last.
            m_registryValues.Reverse();
            m_registryValues.ForEach(v => v.Dispose());
            Directory.Delete(m_serverDir, true);
            if (Directory.Exists(m_downloadDir))
            {
                Directory.Delete(m_downloadDir, true);
            }
        }

        private void SetLicenseServerValue(string name, object value)
        {
            m_registryValues.Add(new RegistryValue(Registry.LocalMachine, LicenseKey, name, value));
        }

        private ServerUpdater NewUpdater()
        {
            var updater = new ServerUpdater();
            updater.LogMsgEvent += (sender, msg) => m_log.Add(msg);
            return updater;
        }

        /// <summary>
        /// Builds one MoviNeoServer element. md5 and url stay empty where a test only needs the
        /// version order.
        /// </summary>
        private static string Entry(int updateID, string version, string md5 = "", string url = "")
        {
            return "<MoviNeoServer updateID=\"" + updateID + "\"><version>" + version + "</version><md5>" + md5 + "</md5><url>" + url + "</url></MoviNeoServer>";
        }

        /// <summary>
        /// Serves the version list from a file:// folder named in the registry as the code also
        /// accepts it, and searches from the given installed version.
        /// </summary>
        private ServerUpdater Search(string installed, out Version recommended, out bool moreUpdates, params string[] entries)
        {
            File.WriteAllText(Path.Combine(m_serverDir, "mneo_server_version_26.xml"), "<MoviNeoServerLookup>" + string.Concat(entries) + "</MoviNeoServerLookup>");
            SetLicenseServerValue("updateUrl", new Uri(m_serverDir).AbsoluteUri + "/mneoversion.xml");
            var updater = NewUpdater();
            updater.InstalledServerVersion = Version.Parse(installed);
            recommended = updater.DownloadServerVersionLookup(out moreUpdates);
            return updater;
        }

        /// <summary>
        /// Makes the package mneo_server_2_1.zip (or a file of that name that is no zip) and
        /// searches from 2.0.0.0 against a list whose next entry names it.
        /// </summary>
        private ServerUpdater SearchPackage(bool zip, string md5 = null)
        {
            string package = Path.Combine(m_serverDir, "mneo_server_2_1.zip");
            if (zip)
            {
                using (var archive = new ZipFile())
                {
                    archive.AddEntry("DB/mneo_db_script_2_1_0_0.sql", "SELECT 1;");
                    archive.AddEntry("Server/setup.exe", "setup");
                    archive.Save(package);
                }
            }
            else
            {
                File.WriteAllText(package, "kein Zip");
            }
            Version recommended;
            bool moreUpdates;
            // Unless a test passes its own md5, the entry carries the package's real hash, so the
            // download check should pass.
            return Search("2.0.0.0", out recommended, out moreUpdates, Entry(1, "2.0.0.0"), Entry(2, "2.1.0.0", md5 ?? Md5(package), new Uri(package).AbsoluteUri));
        }

        private static string Md5(string path)
        {
            using (var md5 = MD5.Create())
            {
                // BitConverter gives dash-separated upper-case pairs such as "9F-86". Dropping the
                // dashes and lowering the case yields "9f86", a 32-character hex string for MD5.
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        [Fact]
        public void IsMinimumNET47_ReadsFrameworkRelease()
        {
            // The value is written in the 32-bit registry view. The steps check the boundary:
            // 460798 gives true, one less gives false, and a deleted value (Set(null)) also gives
            // false.
            var release = new RegistryValue(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\", "Release", 460798);
            m_registryValues.Add(release);
            Assert.True(ServerUpdater.IsMinimumNET47());
            release.Set(460797);
            Assert.False(ServerUpdater.IsMinimumNET47());
            release.Set(null);
            Assert.False(ServerUpdater.IsMinimumNET47());
        }

        [Fact]
        public void GetInstalledServerVersion_WithoutLicenseService_ReturnsNullAndLogsFailure()
        {
            // Even with ServerVersion present in the registry, the call returns null here and
            // reports the failure through the log event.
            SetLicenseServerValue("ServerVersion", "2.0.0.0");
            Assert.Null(NewUpdater().GetInstalledServerVersion());
            Assert.Contains(m_log, msg => msg.StartsWith("Installierte Serverversion konnte nicht ermittelt werden."));
        }

        [Fact]
        public void DownloadServerVersionLookup_RecommendsNextUpdateID()
        {
            string[] list = { Entry(1, "2.0.0.0"), Entry(2, "2.1.0.0"), Entry(3, "2.2.0.0") };
            Version recommended;
            bool moreUpdates;

            Search("2.0.0.0", out recommended, out moreUpdates, list);
            Assert.Equal(new Version(2, 1, 0, 0), recommended);
            Assert.True(moreUpdates);

            Search("2.1.0.0", out recommended, out moreUpdates, list);
            Assert.Equal(new Version(2, 2, 0, 0), recommended);
            Assert.False(moreUpdates);

            // The installed version is the last entry, so nothing is recommended, and none of the
            // three searches logs anything.
            Search("2.2.0.0", out recommended, out moreUpdates, list);
            Assert.Null(recommended);
            Assert.False(moreUpdates);
            Assert.Empty(m_log);
        }

        [Fact]
        public void DownloadServerVersionLookup_WithoutUpdateUrl_FindsNothing()
        {
            // Passing null deletes updateUrl, so the lookup has no address to load from.
            SetLicenseServerValue("updateUrl", null);
            var updater = NewUpdater();
            updater.InstalledServerVersion = new Version(2, 0, 0, 0);
            bool moreUpdates;
            Assert.Null(updater.DownloadServerVersionLookup(out moreUpdates));
        }

        [Fact]
        public void InstallSteps_DownloadCheckAndUnzipPackage()
        {
            bool md5Valid;
            var updater = SearchPackage(true);

            Assert.True(updater.DownloadRecommendedVersion(out md5Valid));
            Assert.True(md5Valid);
            // The archive is extracted into a folder named after the package inside the download
            // folder, and its DB and Server subfolders are kept.
            Assert.True(updater.UnzipRecommendedVersion());
            string extracted = Path.Combine(m_downloadDir, "mneo_server_2_1");
            Assert.True(File.Exists(Path.Combine(extracted, "DB", "mneo_db_script_2_1_0_0.sql")));
            Assert.True(File.Exists(Path.Combine(extracted, "Server", "setup.exe")));

            // InitDbStringBuilder reads connectionString from the same registry key and splits it
            // into the builder's typed properties checked below.
            SetLicenseServerValue("connectionString", "Data Source=dbhost;Initial Catalog=mneo;User ID=sa;Password=geheim");
            updater.InitDbStringBuilder();
            Assert.Equal("dbhost", updater.DbStringBuilder.DataSource);
            Assert.Equal("mneo", updater.DbStringBuilder.InitialCatalog);
            Assert.Equal("sa", updater.DbStringBuilder.UserID);
            Assert.Equal("geheim", updater.DbStringBuilder.Password);
        }

        [Fact]
        public void InstallSteps_WrongMd5IsReported()
        {
            bool md5Valid;
            var updater = SearchPackage(true, "00000000000000000000000000000000");

            // The download itself still succeeds with a hash that does not match the package; only
            // md5Valid reports the mismatch.
            Assert.True(updater.DownloadRecommendedVersion(out md5Valid));
            Assert.False(md5Valid);
        }

        [Fact]
        public void InstallSteps_PackageThatIsNoZipFailsToUnzip()
        {
            bool md5Valid;
            var updater = SearchPackage(false);

            // A file that is no zip downloads fine, and the failure only shows at the unzip step,
            // which returns false and logs.
            Assert.True(updater.DownloadRecommendedVersion(out md5Valid));
            Assert.False(updater.UnzipRecommendedVersion());
            Assert.Contains(m_log, msg => msg.StartsWith("Fehler beim Enpacken der neuen MoviNeo-Serverversion."));
        }
    }

    /// <summary>
    /// Sets one registry value for a test and puts back what stood there before.
    /// </summary>
    internal sealed class RegistryValue : IDisposable
    {
        private readonly RegistryKey m_baseKey;
        private readonly string m_path;
        private readonly string m_name;
        private readonly object m_oldValue;

        public RegistryValue(RegistryKey baseKey, string path, string name, object value)
        {
            m_baseKey = baseKey;
            m_path = path;
            m_name = name;
            // CreateSubKey opens the key and creates it if it is missing. The previous value is
            // saved, which is null when the name did not exist.
            using (RegistryKey key = baseKey.CreateSubKey(path))
            {
                m_oldValue = key.GetValue(name);
            }
            Set(value);
        }

        public void Set(object value)
        {
            using (RegistryKey key = m_baseKey.CreateSubKey(m_path))
            {
                // null means "absent": the value is deleted, and no error is raised if it is
                // already missing. Restoring a value that never existed therefore removes it
                // again.
                if (value == null)
                {
                    key.DeleteValue(m_name, false);
                }
                else
                {
                    key.SetValue(m_name, value);
                }
            }
        }

        public void Dispose()
        {
            Set(m_oldValue);
        }
    }
}
