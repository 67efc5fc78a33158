// Stand-in for the CookComputing.XmlRpc package: the attributes and types that Models/IMemsetAPI.cs
// declares its interface with. Nothing builds a proxy, so there is no XML-RPC client here.
using System;
using System.Collections.Generic;

namespace CookComputing.XmlRpc;

[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
public sealed class XmlRpcUrlAttribute(string uri) : Attribute
{
    public string Uri { get; } = uri;
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class XmlRpcMethodAttribute(string method) : Attribute
{
    public string Method { get; } = method;
}

public interface IXmlRpcProxy
{
}

// An XML-RPC <struct>: member names to values.
public class XmlRpcStruct : Dictionary<string, object>
{
}
