/*
 * Checks requests stored through DbWorker. Each kind of Param survives a save and a read, and the
 * pending list keeps insertion order. Stop, start and state changes follow the state held in the
 * database. Saved stores a request and fails the test at once if saving reports an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgentCore;
using Xunit;

public class RequestTests
{
	private static Request Saved(string nodeId, RequestType type, object param, RequestState state = RequestState.Pending)
	{
		var request = new Request { NodeId = nodeId, Type = type, State = state, Param = param };
		// Later lookups by DbId depend on SaveRequest filling it on the passed object.
		DbWorker.SaveRequest(request, out Result result);
		Assert.True(result.IsOk, result.ToString());
		return request;
	}

	[Fact]
	public void SavesListsStopsAndStartsRequestsWithEachParam()
	{
		string node = TestEnv.SavedNode().NodeId;
		string guid = Guid.NewGuid().ToString();
		var send = Saved(node, RequestType.SendMessage, new Message2Send
		{
			Message = new MessageOut { Task = "Zadacha_1", Title = "t", Files = new[] { new FileOut { Name = "a.xml", Size = 3 } } }
		});
		var delete = Saved(node, RequestType.DeleteMessagesFiles, new Messages2Delete { Inbox = true, MsgIds = "g1;g2", NodeId = node });
		var period = Saved(node, RequestType.GetMessages, new DatePeriod { MinDateTime = new DateTime(2026, 1, 1) });
		var filter = Saved(node, RequestType.GetMessages, new MessageFilter { Task = "Zadacha_5", Page = 2 });
		var load = Saved(node, RequestType.LoadMessage, guid);

		// Param comes back as its own class. LoadMessage keeps a plain string, which GetMsgGuid
		// reads.
		var sendRead = DbWorker.GetRequest(send.DbId, out Result result);
		var message = ((Message2Send)sendRead.Param).Message;
		Assert.Equal("Zadacha_1", message.Task);
		Assert.Equal("a.xml", message.Files.Single().Name);
		Assert.Equal("g1;g2", ((Messages2Delete)DbWorker.GetRequest(delete.DbId, out result).Param).MsgIds);
		Assert.Equal(new DateTime(2026, 1, 1), ((DatePeriod)DbWorker.GetRequest(period.DbId, out result).Param).MinDateTime);
		Assert.Equal(2, ((MessageFilter)DbWorker.GetRequest(filter.DbId, out result).Param).Page);
		Assert.Equal(guid, DbWorker.GetRequest(load.DbId, out result).GetMsgGuid());

		List<Request> pending = DbWorker.GetRequests(RequestState.Pending, node, out result);
		// The UpdatePortalConfig request left by SavedNode comes first, followed by the others in
		// the order they were saved.
		Assert.Equal(new[] { RequestType.UpdatePortalConfig, RequestType.SendMessage, RequestType.DeleteMessagesFiles,
			RequestType.GetMessages, RequestType.GetMessages, RequestType.LoadMessage }, pending.Select(r => r.Type).ToArray());

		// A pending request stops at once. The local State is set by hand before RequestStart
		// returns the request to pending with an empty message.
		Assert.Equal(RequestState.Stopped, DbWorker.RequestStop(load, out result));
		load.State = RequestState.Stopped;
		Assert.Equal(RequestState.Pending, DbWorker.RequestStart(load, out result));
		Assert.Equal("", result.Message);

		// An Error state shows its text in StateStr. UpdateRequestState returns true on the move
		// to Done and false when asked for Done again.
		DbWorker.SetRequestState(send.DbId, RequestState.Error, "нет связи", out result);
		Request failed = DbWorker.GetRequest(send.DbId, out result);
		Assert.True(failed.IsError);
		Assert.Equal("завершено с ошибкой: нет связи", failed.StateStr);
		Assert.True(DbWorker.UpdateRequestState(failed, RequestState.Done, out result));
		Assert.False(DbWorker.UpdateRequestState(failed, RequestState.Done, out result));

		DbWorker.CancelUpdateNodeRequestst(out result);
		Assert.True(result.IsOk, result.ToString());
		Assert.All(DbWorker.GetRequests(new RequestSqlFilter { TypesFilter = { RequestType.UpdatePortalConfig } }, out result),
			r => Assert.Equal(RequestState.Stopped, r.State));
	}

	[Fact]
	public void SqlFilterSelectsByStateTypeTextNodeAndDay()
	{
		string node = TestEnv.SavedNode().NodeId;
		var load = Saved(node, RequestType.LoadMessage, "it's-" + node);
		var done = Saved(node, RequestType.CheckMessage, "x", RequestState.Done);

		// The node holds three requests: the one from SavedNode, load and done. Active leaves out
		// Done, InfoFilter matches a Param that contains an apostrophe, and a day range of today
		// to today covers all three.
		List<Request> Find(RequestSqlFilter f) => DbWorker.GetRequests(f, out Result result);
		Assert.Equal(3, Find(new RequestSqlFilter { NodeId = node }).Count);
		Assert.Equal(2, Find(new RequestSqlFilter { NodeId = node, StateFilter = RequestStateFilter.Active }).Count);
		Assert.Equal(done.DbId, Find(new RequestSqlFilter { NodeId = node, TypesFilter = { RequestType.CheckMessage } }).Single().DbId);
		Assert.Equal(load.DbId, Find(new RequestSqlFilter { InfoFilter = "it's-" + node }).Single().DbId);
		Assert.Equal(3, Find(new RequestSqlFilter { NodeId = node, DateFrom = DateTime.Today, DateTo = DateTime.Today }).Count);
		Assert.Empty(Find(new RequestSqlFilter { NodeId = node, DateTo = DateTime.Today.AddDays(-1) }));
		Assert.Equal("", new RequestSqlFilter().ToString());
	}

	[Fact]
	public void StopAndStartAreRefusedOutsideTheirStates()
	{
		string node = TestEnv.SavedNode().NodeId;
		var done = Saved(node, RequestType.CheckMessage, "x", RequestState.Done);
		// A refusal returns Error as the state but leaves result IsOk, with the reason in Message.
		// A Processing request goes to Stopping, not Stopped.
		Assert.Equal(RequestState.Error, DbWorker.RequestStop(done, out Result result));
		Assert.True(result.IsOk);
		Assert.Equal("Задание со статусом 'выполнено' не может быть остановлено", result.Message);

		var running = Saved(node, RequestType.CheckMessage, "y", RequestState.Processing);
		Assert.Equal(RequestState.Stopping, DbWorker.RequestStop(running, out result));

		var pending = Saved(node, RequestType.CheckMessage, "z");
		Assert.Equal(RequestState.Error, DbWorker.RequestStart(pending, out result));
		Assert.Equal("Задание со статусом 'ожидает выполнения' не может быть выполнено повторно", result.Message);

		// The state seen by the caller is out of date: the database one is reported.
		running.State = RequestState.Stopped;
		Assert.Equal(RequestState.Error, DbWorker.RequestStart(running, out result));
		Assert.Equal("Задание со статусом 'останавливается' не может быть выполнено повторно", result.Message);
	}
}
