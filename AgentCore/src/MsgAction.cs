/*
 * Pairs an action key with its text parameter, and wraps a list of such pairs for XML
 * serialization under the MsgActionsList and MsgAction element names.
 */
namespace AgentCore {

using System.Collections.Generic;
using System.Xml.Serialization;

public class MsgAction
{
    public ActionKey Key;
    public string Param;

    public MsgAction()
    {
    }

    public MsgAction(ActionKey key, string param)
    {
        Key = key;
        Param = param;
    }
}

public class MsgActionsList : XmlSerializible<MsgActionsList>
{
    [XmlArray("MsgActionsList")]
    [XmlArrayItem("MsgAction")]
    public List<MsgAction> List = new List<MsgAction>();
}

}
