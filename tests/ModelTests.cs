/*
 * Exercises the model types in memory, without a database. It covers rule matching and unload
 * paths on messages, the request strings of message filters, validation of checkup filters and
 * portal configs, the authorisation lockout, and the texts of requests and results. It also covers
 * the quota and status helpers and the Utils helpers. Each test builds its objects directly and
 * checks computed properties or returned strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AgentCore;
using Xunit;

public class ModelTests
{
	/// <summary>
	/// Id m1 and the creation time are fixed, so unload paths built from %DATE%, %TIME% and the
	/// message id are predictable. Receipts is an empty array, not null.
	/// </summary>
	private static Message Msg(string type = "inbox", string task = "Zadacha_2", string title = "Отчет за май", params string[] files)
	{
		var list = new List<Files>();
		foreach (string name in files) list.Add(new Files { Name = name });
		return new Message { Id = "m1", Type = type, TaskName = task, Title = title, Files = list.ToArray(), Receipts = new Receipt[0],
			CreationDate = new DateTime(2026, 4, 5, 6, 7, 8) };
	}

	[Fact]
	public void MessageRuleFitsByDirectionTaskSubjectAndFileMask()
	{
		var rule = new MessageRule { IoType = RuleIoType.Inbox };
		// The task list is split on semicolons and compared without regard to case, so ZADACHA_2
		// accepts Zadacha_2. The subject test is a case-insensitive substring match.
		rule.Filters.List.Add(new MsgFilter(FilterKey.Taskname, "Zadacha_1;ZADACHA_2"));
		rule.Filters.List.Add(new MsgFilter(FilterKey.Subject, "за МАЙ"));
		// Masks cover the whole name. One matching file among several is enough, ? stands for
		// exactly one character so form12.txt fails, and a.xml.sig fails because the mask must
		// reach the end of the name.
		rule.Filters.List.Add(new MsgFilter(FilterKey.FileMask, "*.XML;form?.txt"));
		Assert.True(rule.Fits(Msg(files: new[] { "a.pdf", "Report.xml" })));
		Assert.True(rule.Fits(Msg(files: "form1.txt")));
		Assert.False(rule.Fits(Msg(files: "form12.txt")));
		Assert.False(rule.Fits(Msg(files: "a.xml.sig")));
		Assert.False(rule.Fits(Msg("outbox", files: "a.xml")));
		Assert.False(rule.Fits(Msg(task: "Zadacha_3", files: "a.xml")));
		Assert.False(rule.Fits(Msg(title: "Отчет за июнь", files: "a.xml")));

		// IoType All fits either direction, and the * mask fits a message with no files at all.
		var any = new MessageRule { IoType = RuleIoType.All };
		any.Filters.List.Add(new MsgFilter(FilterKey.FileMask, "*"));
		Assert.True(any.Fits(Msg("outbox")));
		Assert.Equal("Любые", any.IoTypeStr);
	}

	[Fact]
	public void UnloadPathsFillPatternsAndSkipEmptyEntries()
	{
		var rule = new MessageRule();
		// Only Unload actions give paths. Empty semicolon entries are dropped, placeholders are
		// replaced whatever their case, and the message id is appended to each folder.
		rule.Actions.List.Add(new MsgAction(ActionKey.Save, "ignored"));
		rule.Actions.List.Add(new MsgAction(ActionKey.Unload, "/in/%task%/%DATE%_%TIME%;;/subj/%SUBJ%"));
		Message message = Msg(title: "a:b?c");
		Assert.Equal(new[] { Path.Combine("/in/Zadacha_2/2026-04-05_06-07-08", "m1"), Path.Combine("/subj/a:b?c", "m1") },
			rule.GetUnloadPaths(message));
		// With its last argument false, the static overload returns the folder without the message
		// id. An empty subject is replaced by a fixed Russian word.
		Assert.Equal(new[] { "/x/без названия" }, MessageRule.GetUnloadPaths(Msg(title: ""), "/x/%SUBJ%", false));
		Assert.Empty(new MessageRule().GetUnloadPaths(message));
	}

	[Fact]
	public void MessageFilterBuildsItsRequestString()
	{
		var filter = new MessageFilter { Task = "Zadacha_1", MinSize = 1, MaxSize = 9, Type = MessageType.outbox, Status = MessageStatus.@new,
			MinDateTime = new DateTime(2026, 1, 2, 3, 4, 30, DateTimeKind.Utc), Page = 3 };
		// Only set fields appear, in a fixed order. MinDateTime loses its seconds (30 becomes 00),
		// and enums print by name.
		Assert.Equal("Task=Zadacha_1&MinDateTime=2026-01-02 03:04:00&MinSize=1&MaxSize=9&Type=outbox&Status=new&Page=3",
			filter.GetResquestString());
		// An empty filter still sends Page=1. A MessageId with CheckReceipt describes a status
		// check, and a MessageId alone makes the filter not filterable.
		Assert.Equal("Page=1", new MessageFilter().ToString());
		Assert.Equal("проверка статуса сообщения g", new MessageFilter { MessageId = "g", CheckReceipt = true }.ToString());
		Assert.False(new MessageFilter { MessageId = "g" }.IsFilterable);

		// The last receive time is five hours ago and the depth is 60 minutes, so MinDateTime
		// comes out about six hours ago, allowing up to two minutes of rounding.
		var depth = new MessageFilter { RequestDepthMin = 60, LastRecvDateTime = DateTime.Now.AddHours(-5) };
		depth.GetResquestString();
		Assert.InRange(depth.MinDateTime.Value, DateTime.Now.AddHours(-6).AddMinutes(-2), DateTime.Now.AddHours(-6));
	}

	[Theory]
	[InlineData(3, null, null, "Неверный тип сообщений")]
	[InlineData(0, "Task_1", null, "Неверный формат задачи")]
	[InlineData(2, "Zadacha_1", "lost", "Неверный формат статуса")]
	public void CheckupFilterRejectsBadTypeTaskAndStatus(int ioType, string zadacha, string status, string error)
	{
		var filter = new CheckupFilter { IoType = ioType, Zadacha = zadacha, Status = status };
		Assert.False(filter.IsValid(out Result result));
		Assert.StartsWith(error, result.Message);
		// IoType 2 maps to no message type, so Type stays null.
		Assert.Null(new CheckupFilter { IoType = 2 }.GetMessageFilter().Type);
	}

	[Theory]
	[InlineData("", "https://portal5.cbr.ru/back/rapi2", 1, 24, "Не задан параметр ")]
	[InlineData("node_12345x", "https://portal5.cbr.ru/back/rapi2", 1, 24, "Длина названия")]
	[InlineData("узел", "https://portal5.cbr.ru/back/rapi2", 1, 24, "Название может содержать")]
	[InlineData("n1", "https://example.org", 1, 24, "Адрес подключения должен быть")]
	[InlineData("n1", "https://PORTAL5TEST.cbr.ru/back/rapi2", 11, 24, "Неверно задан параметр ")]
	[InlineData("n1", "https://portal5.cbr.ru/back/rapi2", 1, 745, "Неверно задан параметр ")]
	public void PortalConfigRejectsBrokenRules(string nodeId, string url, int period, int depthHours, string error)
	{
		// Each row breaks one rule and expects an RctException with that message prefix. The rows
		// use an empty name, an over-long name, a non-Latin name, an address outside the accepted
		// ones, period 11 on the test portal, and a depth of 745 hours.
		var config = new PortalConfig { NodeId = nodeId, Url = url, Username = "u", Password = "p", ReceivePeriodMinutes = period,
			ReceiptCheckDepthHours = depthHours };
		Assert.StartsWith(error, Assert.Throws<RctException>(() => config.CheckIsValid()).Message);
		// A depth of 744 hours passes where 745 failed, and an unset Url is accepted.
		config = new PortalConfig { NodeId = "n1", Username = "u", Password = "p", ReceiptCheckDepthHours = 744, UseProxy = true, ProxyUrl = "p" };
		config.CheckIsValid();
	}

	[Fact]
	public void PortalConfigLocksCallsAfterAuthorisationFailures()
	{
		var config = new PortalConfig { NodeId = "n1", Username = "u", SendActive = true };
		Assert.True(config.IsSendActive);
		// One failure blocks calls and sending for about 20 minutes. After the third failure the
		// block lasts about 24 hours, and UnathorizedClear lifts it.
		config.UnathorizedHappens();
		Assert.False(config.IsCallsAllowed);
		Assert.False(config.IsSendActive);
		Assert.InRange(config.UnathorizedTime, DateTime.Now.AddMinutes(19), DateTime.Now.AddMinutes(21));
		Assert.Equal("ошибка авторизации", config.GetSendState());
		config.UnathorizedHappens();
		config.UnathorizedHappens();
		Assert.InRange(config.UnathorizedTime, DateTime.Now.AddHours(23), DateTime.Now.AddHours(25));
		config.UnathorizedClear();
		Assert.True(config.IsCallsAllowed);
		Assert.Equal("отправка работает", config.GetSendState());
		Assert.Equal("прием работает", config.GetReceiveState());
		Assert.Equal("проверка квоты выключена", config.GetQuotaCheckState());
	}

	[Fact]
	public void PortalConfigInfoTellsTheLicenceIsNotConfirmed()
	{
		// Sending defaults to off and receiving to on. A key that is set but unconfirmed changes
		// only the licence part of the text.
		Assert.StartsWith("n1 (u), лицензионный ключ не задан, отправка:Нет, прием:Да",
			new PortalConfig { NodeId = "n1", Username = "u" }.ConfigInfo);
		Assert.StartsWith("n1 (u), лицензия не подтверждена,", new PortalConfig { NodeId = "n1", Username = "u", LicenseKey = "KEY-1" }.ConfigInfo);
	}

	[Fact]
	public void RequestTextsAndParams()
	{
		// A Processing request can be stopped but not started, and it gets the continued prefix.
		// Once it is Stopping it can be started and the prefix is empty. A Param that is not a
		// GUID gives no GUID.
		var request = new Request { Type = RequestType.CheckMessage, State = RequestState.Processing, Param = "not-a-guid", DbId = 4 };
		Assert.Equal("задание=Проверить сообщение, состояние=выполняется, Id=4, параметр=not-a-guid", request.ToString());
		Assert.Null(request.GetMsgGuid());
		Assert.True(request.CanBeStopped);
		Assert.False(request.CanBeStarted);
		Assert.Equal("продолжено", request.GetPrefix());
		request.State = RequestState.Stopping;
		Assert.True(request.CanBeStarted);
		Assert.Equal("", request.GetPrefix());

		var send = new Request { Type = RequestType.SendMessage, MsgGuid = "g" };
		// SetParam deserialises the text into a Message2Send. For SendMessage, GetMsgGuid returns
		// MsgGuid.
		send.SetParam(new Message2Send { Message = new MessageOut { Title = "t" } }.Serialize());
		Assert.Equal("t", ((Message2Send)send.Param).Message.Title);
		Assert.Equal("g", send.GetMsgGuid());
		Assert.Equal("Не определен", new Request { Type = (RequestType)99 }.TypeStr);
	}

	[Fact]
	public void ResultAndExceptionsCarryTheirMessages()
	{
		var result = new Result();
		Assert.Equal("NoError", result.ToString());
		// An RctException keeps its code and text. An AggregateException becomes a Server error
		// with a generic text and the inner message in MessageEx. An IOException counts as a
		// network error, with its message in brackets.
		result.Set(new RctException(ErrorCode.User, "нет"));
		Assert.Equal("User нет (нет)", result.ToString());
		result.Set(new AggregateException("всё", new InvalidOperationException("внутри")));
		Assert.Equal(ErrorCode.Server, result.Error);
		Assert.Equal("ошибка выполнения запроса к порталу", result.Message);
		Assert.Contains("\nвнутри", result.MessageEx);
		result.Set(new IOException("сеть"));
		Assert.True(result.IsNetworkError);
		Assert.Equal("Server ошибка подключения к порталу (сеть)", result.ToString());
		Assert.Equal("a\nb (c)", Result.GetFullMessage(new Exception("a", new RctException(ErrorCode.DbData, "b", "c"))));
	}

	[Fact]
	public void QuotaAndStatuses()
	{
		// With no Ts there is no data. FreeSpace truncates to whole percent: 745 of 1000 free
		// gives 74.
		Assert.Equal("нет данных", new Quota { TotalQuota = 10, UsedQuota = 5 }.ToString());
		Assert.Equal(74, new Quota { TotalQuota = 1000, UsedQuota = 255, Ts = DateTime.Now }.FreeSpace);
		Assert.Equal(0, new Quota { Ts = DateTime.Now }.FreeSpace);

		// Parsing ignores case, null gives unknown, and GetDescription passes unknown codes
		// through unchanged.
		Assert.Equal(MessageStatus.certificate_expected, new MessageStatusUtil("Certificate_Expected").getStatusKey());
		Assert.Equal(MessageStatus.unknown, new MessageStatusUtil(null).getStatusKey());
		Assert.Equal("Отправлено", MessageStatusUtil.GetDescription("sent"));
		Assert.Equal("odd", MessageStatusUtil.GetDescription("odd"));
		Assert.Equal("new", MessageStatusUtil.getStatusString(MessageStatus.@new));
		Assert.Null(MessageStatusUtil.getStatusString(null));
	}

	[Fact]
	public void UtilsStringsDatesAndChecks()
	{
		Assert.Equal("a X b X", Utils.ReplaceIgnoreCase("a %t% b %T%", "%t%", "X"));
		Assert.Equal("ab", Utils.ReplaceIgnoreCase("a%T%b", "%t%", null));
		// Runs of whitespace, including tabs and line breaks, become single spaces. StrCut appends
		// three dots and turns null into an empty string.
		Assert.Equal("a b c", Utils.GetStringOneLine(" a \t b\r\n c".Trim()));
		Assert.True(Utils.IsCorrectIdsString("1,22"));
		Assert.False(Utils.IsCorrectIdsString("1,,2"));
		Assert.Equal("abc...", Utils.StrCut("abcdef", 3));
		Assert.Equal("", Utils.StrCut(null, 3));
		var t = new DateTime(2026, 1, 1, 10, 0, 30);
		// 30 seconds past the minute rounds up to the next minute and down to the minute itself.
		Assert.Equal(new DateTime(2026, 1, 1, 10, 1, 0), t.RoundUp(TimeSpan.FromMinutes(1)));
		Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 0), t.RoundDown(TimeSpan.FromMinutes(1)));
		Assert.Equal(-1, Utils.CompareDates(null, t));
		Assert.True(Utils.EqualsIgnoreCase(null, null));
		Assert.Throws<RctException>(() => Utils.CheckParamInt(0, 1, 10, "p"));
		// The Id key is left out, and Name becomes an attribute of an indented Item element.
		Assert.Equal("<Items>\r\n  <Item Name=\"a\" />\r\n</Items>".Replace("\r\n", Environment.NewLine),
			Utils.Dictionary2XmlItemsString(new[] { new Dictionary<string, string> { ["Id"] = "1", ["Name"] = "a" } }));
	}
}
