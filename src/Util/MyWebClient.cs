/*
 * Puts every request of this WebClient in the "DOWNLOADGROUP" connection group, apart from
 * ungrouped requests.
 */
using System;
using System.Net;

namespace Ellalix.Cyrorel.Tools.AWI.Util
{
    public class MyWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            var request = base.GetWebRequest(uri);
            request.ConnectionGroupName = "DOWNLOADGROUP";
            return request;
        }
    }
}
