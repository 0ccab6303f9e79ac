using System;
using System.Collections.Generic;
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
        private static readonly string LicenseKey = Environment.Is64BitOperatingSystem ? @"Software\Wow6432Node\MoviNeoLicenseService" : @"Software\MoviNeoLicenseService";
        private readonly List<RegistryValue> m_registryValues = new List<RegistryValue>();
        private readonly List<string> m_log = new List<string>();

        public void Dispose()
        {
            m_registryValues.Reverse();
            m_registryValues.ForEach(v => v.Dispose());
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

        [Fact]
        public void IsMinimumNET47_ReadsFrameworkRelease()
        {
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
            SetLicenseServerValue("ServerVersion", "2.0.0.0");
            Assert.Null(NewUpdater().GetInstalledServerVersion());
            Assert.Contains(m_log, msg => msg.StartsWith("Installierte Serverversion konnte nicht ermittelt werden."));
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
