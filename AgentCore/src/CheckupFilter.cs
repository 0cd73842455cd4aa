using System;
using System.Xml.Serialization;

namespace AgentCore;

/// <summary>
/// Only IoType, Zadacha and Status are serialized to XML; the XmlIgnore fields are not.
/// </summary>
public class CheckupFilter : XmlSerializible<CheckupFilter>
{
	[XmlIgnore]
	public int Id;
	[XmlIgnore]
	public string Name;
	[XmlIgnore]
	public string NodeId;

	[XmlIgnore]
	public bool IsActive = true;

	public int IoType;
	public string Zadacha;
	public string Status;

	/// <summary>
	/// Blank or whitespace-only Zadacha and Status count as absent and pass. Returns false with the
	/// error in result rather than throwing.
	/// </summary>
	public bool IsValid(out Result result)
	{
		result = new Result();

		try
		{
			if (!IoTypeUtil.IsValid(IoType))
				throw new RctException(ErrorCode.User, "Неверный тип сообщений (0 - входящие, 1 - исходящие, 2 - все)");

			if (!String.IsNullOrWhiteSpace(Zadacha) && !Zadacha.StartsWith("Zadacha_"))
				throw new RctException(ErrorCode.User, "Неверный формат задачи (Zadacha_номер)");

			if (!String.IsNullOrWhiteSpace(Status))
			{
				MessageStatusUtil statuses = new MessageStatusUtil(Status);
				if (MessageStatus.unknown.Equals(statuses.getStatusKey()))
					throw new RctException(ErrorCode.User, "Неверный формат статуса (sent, delivered, error, processing, registered, rejected, certificate_expected, new, read, replied, success, draft)");
			}

			return true;
		}
		catch(RctException ex)
		{
			result.Set(ex);
		}

		return false;
	}

	/// <summary>
	/// Blank fields leave Task and Status unset, so they do not narrow the filter.
	/// </summary>
	public MessageFilter GetMessageFilter()
	{
		MessageFilter msgFilter = new MessageFilter
		{
			Type = IoTypeUtil.GetMessageType(IoType)
		};

		if (!String.IsNullOrWhiteSpace(Zadacha))
			msgFilter.Task = Zadacha.Trim();

		if (!String.IsNullOrWhiteSpace(Status))
			msgFilter.Status = new MessageStatusUtil(Status).getStatusKey();

		return msgFilter;
	}
}
