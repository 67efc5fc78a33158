// Stand-in for the CookComputing.XmlRpc package: the attributes and types that Models/IMemsetAPI.cs
// declares its interface with. Nothing builds a proxy, so there is no XML-RPC client here.
using System;
using System.Collections.Generic;

namespace CookComputing.XmlRpc;

[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
public sealed class XmlRpcUrlAttribute : Attribute
{
    public XmlRpcUrlAttribute(string uri) { }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class XmlRpcMethodAttribute : Attribute
{
    public XmlRpcMethodAttribute(string method) { }
}

public interface IXmlRpcProxy
{
}

// An XML-RPC <struct>: member names to values.
public class XmlRpcStruct : Dictionary<string, object>
{
}
