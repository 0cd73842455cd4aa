/*
 * Pairs a filter key with its text parameter and wraps a list of them for XML serialization; the
 * parameterless constructor lets XmlSerializer create instances.
 */
namespace AgentCore {

using System.Collections.Generic;
using System.Xml.Serialization;

public class MsgFilter
{
    public FilterKey Key { get; set; }
    public string Param { get; set; }

    public MsgFilter()
    {
    }

    public MsgFilter(FilterKey key, string param)
    {
        Key = key;
        Param = param;
    }
}

public class MsgFiltersList : XmlSerializible<MsgFiltersList>
{
    [XmlArray("MsgFiltersList")]
    [XmlArrayItem("MsgFilter")]
    public List<MsgFilter> List = new List<MsgFilter>();
}

}
