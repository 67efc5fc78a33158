/*
 * Declares an XML-RPC proxy interface. The interface attribute sets the endpoint URL, and each
 * method attribute binds a call to its remote method name.
 */
using CookComputing.XmlRpc;

namespace ObroLio.Resources.Models;

[XmlRpcUrl("https://api.opensubtitles.org/xml-rpc")]
public interface IMemsetAPI : IXmlRpcProxy
{
    [XmlRpcMethod("ServerInfo")]
    object ServerInfo();

    [XmlRpcMethod("LogIn")]
    Login LogIn(string username, string password, string language, string useragent);

    [XmlRpcMethod("SearchSubtitles")]
    XmlRpcStruct SearchSubtitles(string token, MovieXmlRequestSecond Video, Limit limit);
}
