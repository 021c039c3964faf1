/*
 * Checks that a base64 key of the form "endpoints|applianceID|applianceType" is decoded into the
 * ApplianceConfig and ServerConfig singletons. Each test writes those shared singletons and reads
 * them back.
 */
using System;
using System.Text;
using dradaria.agent;
using dradaria.agent.framework;
using Xunit;

namespace dradaria.agent.tests
{
    public class KeyDecodeTests
    {
        /// <summary>
        /// Encodes the readable text as ASCII and then base64, so each test can write its key in
        /// plain form.
        /// </summary>
        private static string Key(string decoded)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(decoded));
        }

        [Fact]
        public void OneEndpointIsPrimaryAndBackup()
        {
            // The key has one endpoint, so its host also becomes the backup server. Type 1 is
            // accepted.
            KeyDecode.Decode(Key("https://central.example:8443|42|1"));

            Assert.Equal(42, ApplianceConfig.Instance.ApplianceID);
            Assert.Equal("central.example", ServerConfig.Instance.ServerIP);
            Assert.Equal("https", ServerConfig.Instance.Protocol);
            Assert.Equal(8443, ServerConfig.Instance.Port);
            Assert.Equal("central.example", ServerConfig.Instance.BackupServerIP);
        }

        [Fact]
        public void FurtherEndpointsBecomeTheBackupServers()
        {
            KeyDecode.Decode(Key("http://primary:80,http://backup1:80,https://backup2:443|7|9"));

            Assert.Equal("primary", ServerConfig.Instance.ServerIP);
            // Every endpoint after the first is a backup host, and the hosts are joined with a
            // comma and no space.
            Assert.Equal("backup1,backup2", ServerConfig.Instance.BackupServerIP);
        }

        [Fact]
        public void AKeyOfAnotherApplianceTypeIsRefused()
        {
            // Type 5 is refused with this message, while the keys with types 1 and 9 above are
            // accepted.
            Exception e = Assert.Throws<Exception>(() => KeyDecode.Decode(Key("http://primary:80|7|5")));
            Assert.Contains("Invalid appliance type", e.Message);
        }
    }
}
