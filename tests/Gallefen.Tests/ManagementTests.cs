/*
 * Checks how the machine ID is derived from the registry, and that the store messages read back
 * the JSON they write.
 */
using System;
using System.Text;
using Gallefen.Apps.Management;
using Gallefen.Helper;
using Newtonsoft.Json;
using Xunit;

namespace Gallefen.Tests
{
    public class ManagementTests
    {
        [Fact]
        public void MachineId_ComesFromRegistryGuidAndKeyTime()
        {
            string id = Gallefen.Apps.Management.AppContext.MachineID;
            Assert.Matches("^[0-9A-F]{32}$", id);
            string key = @"HKEY_CURRENT_USER\Software\sytabex\id";
            string guid = RegistryHelper.GetValue(key, "GUID") as string;
            Assert.Equal(36, guid.Length);
            // The ID is the MD5 of the GUID value, a bar, and the key's last write time to the
            // millisecond. Any later write to that key therefore changes the ID.
            string stamp = RegistryHelper.GetLastWriteTime(key).ToString("yyyy-MM-dd HH:mm:ss.fff");
            Assert.Equal(DataHelper.GetMD5String(Encoding.UTF8.GetBytes(guid + "|" + stamp)), id);
        }

        [Fact]
        public void StoreFormat_ReadsBackWhatItWrites()
        {
            Assert.Contains("\"Mode\":\"R\"", new LicenseRequest { App = "A", Mode = "R" }.Serialize());
            DateTime expire = new DateTime(2030, 5, 6, 7, 8, 9);
            // The anonymous object has the shape of a store licence answer, so the private License
            // property is filled through its JsonProperty attribute.
            string text = JsonConvert.SerializeObject(new { Error = 0, License = new { Role = "VIP", Expire = expire, CheckTime = expire.AddYears(-1) } });
            LicenseResponse response = new LicenseResponse(text);
            Assert.Equal(0, response.Error);
            Assert.Equal("VIP", response.GetLicenseData().Role);
            Assert.Equal(expire, response.GetLicenseData().Expire);
            Assert.Equal(expire.AddYears(-1), response.GetLicenseData().CheckTime);
        }
    }
}
