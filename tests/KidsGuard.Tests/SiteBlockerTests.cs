/*
 * Runs the web site blocker against a temporary hosts file. The file starts with a comment line
 * and one unrelated mapping, and SiteBlocker.HostsFilePath is pointed at it. Blocked domains must
 * get loopback lines for the bare and www forms. Disabling and enabling the blocker must remove
 * and restore those lines without duplicates, and the unrelated lines must survive every step.
 */
using System;
using System.IO;
using System.Linq;
using KidsGuard.Properties;
using KidsGuard.WebSiteBlocker;
using Xunit;

namespace KidsGuard.Tests
{
    public class SiteBlockerTests : IDisposable
    {
        private readonly string _hosts = Path.GetTempFileName();
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own domain and no entry left
        /// in the shared saved list can interfere.
        /// </summary>
        private readonly string _domain = "site" + Guid.NewGuid().ToString("N") + ".example";

        public SiteBlockerTests()
        {
            File.WriteAllLines(_hosts, new[] { "# hosts", "10.1.2.3 printer.local" });
            // The path is static, so every SiteBlocker created later writes to this file.
            SiteBlocker.HostsFilePath = _hosts;
        }

        public void Dispose()
        {
            File.Delete(_hosts);
        }

        private string[] Hosts()
        {
            return File.ReadAllLines(_hosts);
        }

        [Fact]
        public void AddedSiteIsBlockedUntilUnblocked()
        {
            Settings.Default.InternetBlockerEnabled = true;
            var sb = new SiteBlocker();
            sb.AddBlockSite(new Site { Name = _domain, Url = "http://" + _domain, Position = "1" });

            Assert.Contains(sb.GetBlockedWebSites(), x => x.Url == "www." + _domain);
            Assert.Contains("127.0.0.1 www." + _domain, Hosts());
            Assert.Contains("127.0.0.1 " + _domain, Hosts());
            Assert.Contains("10.1.2.3 printer.local", Hosts());

            // Disabling removes every loopback line. Enabling twice must still leave one line for
            // the domain, so enabling does not append duplicates.
            sb.DisableBlocker();
            Assert.DoesNotContain(Hosts(), x => x.StartsWith("127.0.0.1"));
            sb.EnableBlocker();
            sb.EnableBlocker();
            Assert.Single(Hosts(), "127.0.0.1 " + _domain);

            sb.UnblockDomain(new[] { "www." + _domain });
            Assert.DoesNotContain(sb.GetBlockedWebSites(), x => x.Url == "www." + _domain);
            Assert.DoesNotContain(Hosts(), x => x.Contains(_domain));
            // After unblocking, the lines that remain must be the two original ones, in their
            // original order.
            Assert.Equal(new[] { "# hosts", "10.1.2.3 printer.local" }, Hosts().Where(x => !x.StartsWith("127.0.0.1")));
        }

        [Fact]
        public void SecureAddressIsBlockedByItsHost()
        {
            Settings.Default.InternetBlockerEnabled = true;
            var sb = new SiteBlocker();
            // Name is the full https address. AddBlockSite is expected to rewrite it to the part
            // of the domain before its first dot, and to block the host without the scheme.
            var site = new Site { Name = "https://www." + _domain, Url = "https://www." + _domain };
            sb.AddBlockSite(site);

            Assert.Equal(_domain.Split('.')[0], site.Name);
            Assert.Contains(sb.GetBlockedWebSites(), x => x.Url == "www." + _domain);
            Assert.Contains("127.0.0.1 " + _domain, Hosts());
            sb.UnblockDomain(new[] { "www." + _domain });
            Assert.DoesNotContain(Hosts(), x => x.Contains(_domain));
        }

        [Fact]
        public void SiteAddedWhileFilterIsOffIsOnlySaved()
        {
            Settings.Default.InternetBlockerEnabled = false;
            var sb = new SiteBlocker();
            // With the filter off, the site goes into the saved list but the hosts file is not
            // touched. The unblock at the end takes it back out of the list.
            sb.AddBlockSite(new Site { Name = _domain, Url = _domain });

            Assert.Contains(sb.GetBlockedWebSites(), x => x.Url == "www." + _domain);
            Assert.DoesNotContain(Hosts(), x => x.Contains(_domain));
            sb.UnblockDomain(new[] { "www." + _domain });
        }

        [Fact]
        public void AdultContentLinesComeAndGoWithTheirOwnCalls()
        {
            Settings.Default.InternetBlockerEnabled = true;
            var sb = new SiteBlocker();
            sb.AddBlockSite(new Site { Name = _domain, Url = _domain });
            var withSite = Hosts();

            // The adult-content lines are found as the difference from the file before the call,
            // and each one must be a loopback mapping.
            sb.EnableBlockXContentSites();
            var xLines = Hosts().Except(withSite).ToList();
            Assert.NotEmpty(xLines);
            Assert.All(xLines, x => Assert.StartsWith("127.0.0.1 ", x));

            // After disabling, only the adult-content lines remain among the loopback lines, so
            // DisableBlocker removes site lines but not those. Re-enabling and then calling
            // DisableBlockXContentSites must give back exactly the file with the site line.
            sb.DisableBlocker();
            Assert.Equal(xLines, Hosts().Where(x => x.StartsWith("127.0.0.1")));
            sb.EnableBlocker();
            sb.DisableBlockXContentSites();
            Assert.Equal(withSite, Hosts());
            sb.UnblockDomain(new[] { "www." + _domain });
        }
    }
}
