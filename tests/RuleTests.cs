/*
 * Stores message rules and checkup filters through DbWorker for a node saved by TestEnv, then
 * reads them back.
 */
using System;
using System.Linq;
using AgentCore;
using Interfaces.Db;
using Xunit;

public class RuleTests
{
	[Fact]
	public void SavesListsUpdatesAndDeletesRules()
	{
		string node = TestEnv.SavedNode().NodeId;
		var rule = new MessageRule { Name = "r1", NodeId = node, IoType = RuleIoType.Inbox, Priority = 5 };
		rule.Filters.List.Add(new MsgFilter(FilterKey.FileMask, "*.xml"));
		rule.Actions.List.Add(new MsgAction(ActionKey.Unload, "/srv/in"));
		DbWorker.SaveMsgRule(rule, out Result result);
		var inactive = new MessageRule { Name = "r2", NodeId = node, IsActive = false, Priority = 1 };
		DbWorker.SaveMsgRule(inactive, out result);

		// Rules are listed by ascending Priority, inactive ones included. With true, only active
		// rules come back, with their filters and actions restored.
		Assert.Equal(new[] { "r2", "r1" }, DbWorker.GetMsgRules(node, out result).Select(r => r.Name).ToArray());
		MessageRule read = Assert.Single(DbWorker.GetMsgRules(node, out result, true));
		Assert.Equal("*.xml", read.Filters.List.Single().Param);
		Assert.Equal("/srv/in", read.Actions.List.Single().Param);
		Assert.Equal(5, read.Priority);

		read.IsActive = false;
		DbWorker.SaveMsgRule(read, out result);
		Assert.Empty(DbWorker.GetMsgRules(node, out result, true));
		DbWorker.DeleteMsgRule(read, out result);
		Assert.Equal("r2", Assert.Single(DbWorker.GetMsgRules(node, out result)).Name);
	}

	[Fact]
	public void SavesCheckupFiltersAndSkipsInvalidOnes()
	{
		DateTime since = DateTime.Now;
		string node = TestEnv.SavedNode().NodeId;
		DbWorker.SaveCheckupFilter(new CheckupFilter { NodeId = node, Name = "f1", IoType = 0, Zadacha = "Zadacha_7", Status = "Sent" }, out Result result);
		Assert.True(result.IsOk, result.ToString());
		// Neither the bad IoType nor the inactive filter comes back from GetCheckupFilters. The
		// bad one shows up instead as an error event about its format.
		DbWorker.SaveCheckupFilter(new CheckupFilter { NodeId = node, Name = "bad", IoType = 5 }, out result);
		DbWorker.SaveCheckupFilter(new CheckupFilter { NodeId = node, Name = "off", IsActive = false, IoType = 1 }, out result);

		var filters = DbWorker.GetCheckupFilters(out result);
		Assert.True(result.IsOk, result.ToString());
		CheckupFilter filter = Assert.Single(filters, f => f.NodeId == node);
		Assert.True(filter.IsValid(out _));
		MessageFilter messageFilter = filter.GetMessageFilter();
		// The stored status Sent parses to MessageStatus.sent, and IoType 0 maps to inbox.
		Assert.Equal("Zadacha_7", messageFilter.Task);
		Assert.Equal(MessageType.inbox, messageFilter.Type);
		Assert.Equal(MessageStatus.sent, messageFilter.Status);

		var events = DbWorker.GetEventsList(new EventsSqlFilter { EventTypeFilter = EventType.Error }, out result);
		Assert.Contains(events, e => e.NodeId == node && e.Info.StartsWith("Неверный формат фильтра запроса сообщений"));
	}
}
