using System;
using System.Xml.Serialization;

namespace AgentCore;

/// <summary>
/// Both bounds are nullable, so either can be left unset.
/// </summary>
public class DatePeriod : XmlSerializible<DatePeriod>
{
	public DateTime? MinDateTime;
	public DateTime? MaxDateTime;

	public DatePeriod()
	{ }
}
