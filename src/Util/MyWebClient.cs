using System;
using System.Net;

namespace Ellalix.Cyrorel.Tools.AWI.Util
{
    public class MyWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            var w = base.GetWebRequest(uri);
            // A shared connection group pools these requests apart from other traffic on the same
            // ServicePoint.
            w.ConnectionGroupName = "DOWNLOADGROUP";
            return w;
        }
    }
}
