using System.Net;

namespace OutlookAddIn2
{
    //web client that uploads the attachments
    public class MyWebClient : WebClient
    {
    }
}
