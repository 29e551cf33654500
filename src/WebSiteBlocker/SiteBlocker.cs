using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using KidsGuard.Properties;
using KidsGuard.Util;

namespace KidsGuard.WebSiteBlocker
{
    /// <summary>
    /// The web filter: the saved list of blocked sites, and the lines that point them at this
    /// computer in Windows' hosts file. Lines that the program did not write stay as they are.
    /// </summary>
    public class SiteBlocker
    {
        private const string SitesFile = "sites.xml";
        private const string XContentSitesResource = "KidsGuard.WebSiteBlocker.XContentSites.txt";
        private static readonly object HostsLock = new object();

        static SiteBlocker()
        {
            HostsFilePath = Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts");
        }

        /// <summary>
        /// The hosts file that blocking writes.
        /// </summary>
        public static string HostsFilePath { get; set; }

        /// <summary>
        /// The saved sites; an empty list when none were saved.
        /// </summary>
        public ObservableCollection<Site> GetBlockedWebSites()
        {
            return DataFile.Load<ObservableCollection<Site>>(SitesFile);
        }

        /// <summary>
        /// Saves the site, and blocks it while the filter is on.
        /// </summary>
        public void AddBlockSite(Site site)
        {
            lock (HostsLock)
            {
                var sites = GetBlockedWebSites();
                sites.Add(site);
                DataFile.Save(SitesFile, sites);
                if (Settings.Default.InternetBlockerEnabled)
                    AddHostLines(HostLines(new[] { site.Url }));
            }
        }

        /// <summary>
        /// Takes the sites with these addresses off the list and out of the hosts file.
        /// </summary>
        public void UnblockDomain(string[] urls)
        {
            lock (HostsLock)
            {
                var sites = GetBlockedWebSites();
                foreach (var site in sites.Where(x => urls.Contains(x.Url)).ToList())
                {
                    sites.Remove(site);
                }
                DataFile.Save(SitesFile, sites);
                RemoveHostLines(HostLines(urls));
            }
        }

        public void EnableBlocker()
        {
            lock (HostsLock)
            {
                AddHostLines(HostLines(GetBlockedWebSites().Select(x => x.Url)));
            }
        }

        public void DisableBlocker()
        {
            lock (HostsLock)
            {
                RemoveHostLines(HostLines(GetBlockedWebSites().Select(x => x.Url)));
            }
        }

        public void EnableBlockXContentSites()
        {
            lock (HostsLock)
            {
                AddHostLines(HostLines(ReadXContentSites()));
            }
        }

        public void DisableBlockXContentSites()
        {
            lock (HostsLock)
            {
                RemoveHostLines(HostLines(ReadXContentSites()));
            }
        }

        /// <summary>
        /// The adult-content domains that ship with the program.
        /// </summary>
        private static IEnumerable<string> ReadXContentSites()
        {
            using (var reader = new StreamReader(typeof(SiteBlocker).Assembly.GetManifestResourceStream(XContentSitesResource)))
            {
                return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Two lines a domain: with and without "www.".
        /// </summary>
        private static IEnumerable<string> HostLines(IEnumerable<string> domains)
        {
            foreach (var domain in domains)
            {
                var name = domain.Trim();
                var bare = name.StartsWith("www.") ? name.Substring(4) : name;
                yield return "127.0.0.1 www." + bare;
                yield return "127.0.0.1 " + bare;
            }
        }

        private static void AddHostLines(IEnumerable<string> lines)
        {
            var hosts = ReadHosts();
            var present = new HashSet<string>(hosts.Select(x => x.Trim()));
            hosts.AddRange(lines.Where(present.Add).ToList());
            File.WriteAllLines(HostsFilePath, hosts);
        }

        private static void RemoveHostLines(IEnumerable<string> lines)
        {
            var remove = new HashSet<string>(lines);
            File.WriteAllLines(HostsFilePath, ReadHosts().Where(x => !remove.Contains(x.Trim())));
        }

        private static List<string> ReadHosts()
        {
            return File.Exists(HostsFilePath) ? File.ReadAllLines(HostsFilePath).ToList() : new List<string>();
        }
    }
}
