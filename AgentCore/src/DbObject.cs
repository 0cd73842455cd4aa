using Newtonsoft.Json;
using System.Xml.Serialization;

namespace AgentCore;

public class DbObject
{
	/// <summary>
	/// -1 marks an object not yet stored in the database.
	/// </summary>
	[JsonIgnore]
	[XmlIgnore]
	public const int NewId = -1;

	[JsonIgnore]
	[XmlIgnore]
	public bool IsNew => DbId == NewId;

	[JsonIgnore]
	[XmlIgnore]
	public int DbId = NewId;
}
