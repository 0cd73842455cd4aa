/*
 * Saves two events for a saved node and lists them through EventsSqlFilter by type and by day. A
 * unique mark in the event text separates this test's rows from others in the shared database. The
 * second test shows that SaveMsgRuleEvent writes only once DbExtVersion is set, and restores the
 * shared config at the end.
 */
using System;
using System.Linq;
using AgentCore;
using Interfaces.Db;
using Xunit;

public class EventTests
{
	[Fact]
	public void SavesAndListsEventsByTypeAndDay()
	{
		string node = TestEnv.SavedNode().NodeId;
		string mark = Guid.NewGuid().ToString("N");
		// Rule id 0 reads back as null, while request id 7 and the message guid read back as
		// given.
		DbWorker.SaveEvent(node, "warn " + mark, EventType.Warning, "guid1", 0, 7, out Result result);
		DbWorker.SaveEvent(node, "info " + mark, EventType.Info, null, null, null, out result);
		Assert.True(result.IsOk, result.ToString());

		// DateFrom and DateTo both set to today cover the whole day, because the filter moves
		// DateTo one day ahead.
		AgentEvent warning = DbWorker.GetEventsList(new EventsSqlFilter { EventTypeFilter = EventType.Warning,
			DateFrom = DateTime.Today, DateTo = DateTime.Today }, out result).Single(e => e.Info.Contains(mark));
		Assert.Equal(EventType.Warning, warning.Type);
		Assert.Equal(node, warning.NodeId);
		Assert.Equal("guid1", warning.MessageGuid);
		Assert.Null(warning.RuleId);
		Assert.Equal(7, warning.RequestId);
		Assert.InRange(warning.Date, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

		// An empty filter adds no WHERE clause, so both marked events are listed.
		Assert.Equal(2, DbWorker.GetEventsList(new EventsSqlFilter(), out result).Count(e => e.Info.Contains(mark)));
		// DateTo yesterday becomes evt_time before today, and DateFrom tomorrow starts after
		// today. Neither range includes these rows.
		Assert.DoesNotContain(DbWorker.GetEventsList(new EventsSqlFilter { DateTo = DateTime.Today.AddDays(-1) }, out result),
			e => e.Info.Contains(mark));
		Assert.DoesNotContain(DbWorker.GetEventsList(new EventsSqlFilter { DateFrom = DateTime.Today.AddDays(1) }, out result),
			e => e.Info.Contains(mark));
	}

	[Fact]
	public void RuleEventsAreWrittenOnlyForAnExtendedSchema()
	{
		// A clone is changed so the shared config object keeps DbExtVersion unset.
		DbConfig config = (DbConfig)TestEnv.SharedDb().Clone();
		// Without the extension the call does nothing, so even a missing message passes.
		DbWorker.SaveMsgRuleEvent(-5, -5, out Result result);
		Assert.True(result.IsOk);

		string node = TestEnv.SavedNode().NodeId;
		var message = new Message { Id = Guid.NewGuid().ToString(), Type = "inbox", NodeId = node, Title = "t", TaskName = "Zadacha_1",
			Files = new Files[0], Receipts = new Receipt[0] };
		DbWorker.SaveMessage(message, out result);
		var rule = new MessageRule { Name = "r", NodeId = node };
		DbWorker.SaveMsgRule(rule, out result);

		// With DbExtVersion 1 the call writes rows. Repeating it for the same pair still succeeds,
		// while ids of -5 give ErrorCode.DbData.
		config.DbExtVersion = 1;
		DbWorker.SetConfig(config);
		DbWorker.SaveMsgRuleEvent(message.DbId, rule.DbId, out result);
		Assert.True(result.IsOk, result.ToString());
		DbWorker.SaveMsgRuleEvent(message.DbId, rule.DbId, out result);
		Assert.True(result.IsOk, result.ToString());
		DbWorker.SaveMsgRuleEvent(-5, -5, out result);
		Assert.Equal(ErrorCode.DbData, result.Error);
		// Points DbWorker back at the shared database config for the tests that follow.
		TestEnv.SharedDb();
	}
}
