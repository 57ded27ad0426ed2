/*
 * One domain of a site, with a scheme flag, a canonical flag and a back-reference to the owning
 * Site.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class SiteDomain
    {
        public Guid SiteId { get; set; }
        public string Domain { get; set; }
        public bool IsHTTPS { get; set; }
        public bool IsCanonical { get; set; }

        public Site Site { get; set; }

        public override string ToString()
        {
            return (IsHTTPS ? "https" : "http") + "://" + Domain;
        }
    }
}
