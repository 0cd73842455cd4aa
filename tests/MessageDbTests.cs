/*
 * Tests DbWorker message storage against the database. It covers saving inbox and outbox messages
 * with files and receipts, and saving again without duplicate rows. It covers listing through
 * MessagesSqlFilter and following correlation chains from any member. It checks that a reply saved
 * before its parent is linked later, and that deletion by list or by period queues file deletion
 * requests. Every test starts from a new node saved by TestEnv and new message guids, so tests do
 * not see each other's rows. Scalar reads single values straight from the tables where DbWorker
 * offers no getter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AgentCore;
using Xunit;

public class MessageDbTests
{
	/// <summary>
	/// Each call makes a new temp folder, so the fixed name f.bin never clashes. Only the file
	/// length matters, and it matches Files.Size.
	/// </summary>
	private static string NewFile(int size)
	{
		string path = Path.Combine(TestEnv.NewTempDir(), "f.bin");
		File.WriteAllBytes(path, new byte[size]);
		return path;
	}

	/// <summary>
	/// Gives an inbox or outbox with no files or receipts. correlationId links the message to a
	/// parent's Id.
	/// </summary>
	private static Message NewMessage(string node, bool inbox, string correlationId = null, string title = "Тема", string task = "Zadacha_3")
	{
		return new Message
		{
			Id = Guid.NewGuid().ToString(), Type = inbox ? "inbox" : "outbox", CorrelationId = correlationId, NodeId = node,
			Title = title, Text = "текст", TaskName = task, Status = "new", CreationDate = DateTime.UtcNow,
			Files = new Files[0], Receipts = new Receipt[0]
		};
	}

	/// <summary>
	/// SaveMessage fills in DbId, which the later assertions and queries use.
	/// </summary>
	private static Message Saved(Message message)
	{
		DbWorker.SaveMessage(message, out Result result);
		Assert.True(result.IsOk, result.ToString());
		return message;
	}

	/// <summary>The one value a query with the parameter @id gives.</summary>
	private static object Scalar(string sql, int id)
	{
		object value = null;
		// The query runs inside DbCaller.Process, and the value is captured by the lambda.
		new DbCaller().Process(out Result result, db =>
		{
			using var cmd = db.Command(sql);
			cmd.Parameters.AddWithValue("id", id);
			// Gives the first column of the first row. For count(*) that value is a long, hence 2L
			// below.
			value = cmd.ExecuteScalar();
		});
		Assert.True(result.IsOk, result.ToString());
		return value;
	}

	[Fact]
	public void SavesInboxWithFilesAndOutboxWithReceiptsAndReadsThemBack()
	{
		string node = TestEnv.SavedNode().NodeId;
		Message inbox = NewMessage(node, true);
		// A file that is on disk with a matching size and HasData set, counted by FilesLoaded = 1.
		inbox.Files = new[] { new Files { Id = Guid.NewGuid().ToString(), Name = "a.xml", Size = 3, NameFull = NewFile(3), HasData = true } };
		inbox.FilesLoaded = 1;
		Saved(inbox);

		Message read = DbWorker.GetMessage(inbox.Id, true, out Result result);
		Assert.Equal(inbox.DbId, read.DbId);
		Assert.Equal(node, read.NodeId);
		Assert.Equal("Тема", read.Title);
		// The lookup is by guid within one direction, so the inbox guid searched among outbox
		// messages gives -1.
		Assert.Equal(inbox.DbId, DbWorker.GetMessageDbId(inbox.Id, true, out result));
		Assert.Equal(-1, DbWorker.GetMessageDbId(inbox.Id, false, out result));
		// The list read with files keeps the loaded count and the HasData flag.
		Message listed = DbWorker.GetMessagesList(new MessagesSqlFilter { Guid = inbox.Id }, true, out result).Single();
		Assert.Equal(1, listed.FilesLoaded);
		Assert.True(listed.Files[0].HasData);

		DateTime received = new DateTime(2026, 5, 6, 7, 8, 9);
		Message outbox = NewMessage(node, false);
		outbox.Status = "delivered";
		outbox.UpdatedDate = received;
		// This receipt file has no NameFull and no HasData yet.
		var receiptFile = new Files { Id = Guid.NewGuid().ToString(), Name = "r.xml", Size = 5 };
		outbox.Receipts = new[] { new Receipt { Id = Guid.NewGuid().ToString(), Status = "delivered", Message = "ok", ReceiveTime = received,
			StatusTime = received, Files = new[] { receiptFile } } };
		Saved(outbox);
		Assert.True(DbWorker.GetMessageDbInfo(outbox, out result));

		// The receipt's file is not loaded yet; once recorded with its data it is.
		Assert.True(DbWorker.CheckMessageReceiptFiles(outbox, out result));
		receiptFile.NameFull = NewFile(5);
		receiptFile.HasData = true;
		DbWorker.UpdateMessageReceiptFiles(outbox, out result);
		// Once UpdateMessageReceiptFiles records the file, the check turns false and the receipt's
		// FilesLoaded becomes 1.
		Assert.False(DbWorker.CheckMessageReceiptFiles(outbox, out result));
		Assert.Equal(1, outbox.Receipts[0].FilesLoaded);

		// Saving the same receipts again adds none; a new one is added.
		Assert.Equal(0, DbWorker.SaveMessageReceipt(outbox, false, out result));
		outbox.Receipts = outbox.Receipts.Concat(new[] { new Receipt { Id = Guid.NewGuid().ToString(), Status = "success",
			ReceiveTime = received.AddHours(1), StatusTime = received, Files = new Files[0] } }).ToArray();
		outbox.Status = "success";
		outbox.UpdatedDate = received.AddHours(1);
		// Only the new receipt counts as added, and the message then reads back with two receipts.
		Assert.Equal(1, DbWorker.SaveMessageReceipt(outbox, false, out result));
		Assert.Equal(2, DbWorker.GetMessage(outbox.Id, false, out result).Receipts.Length);
	}

	[Fact]
	public void SavingAgainWithPartOfTheFilesLoadedKeepsOneRowAFile()
	{
		Message inbox = NewMessage(TestEnv.SavedNode().NodeId, true);
		// Three files of sizes 3, 4 and 5. The first save has one of them loaded, and the second
		// save has two.
		inbox.Files = new[] { 3, 4, 5 }.Select(size => new Files { Id = Guid.NewGuid().ToString(), Name = size + ".xml", Size = size, NameFull = NewFile(size) }).ToArray();
		inbox.Files[0].HasData = true;
		inbox.FilesLoaded = 1;
		Saved(inbox);
		inbox.Files[1].HasData = true;
		inbox.FilesLoaded = 2;
		Saved(inbox);

		// Two rows after the second save, one for each loaded file, so the first file is not
		// stored twice.
		Assert.Equal<object>(2L, Scalar("SELECT count(*) FROM tr_msg_in_files WHERE msg_id = @id", inbox.DbId));
	}

	[Fact]
	public void ListsByMessagesSqlFilter()
	{
		string node = TestEnv.SavedNode().NodeId;
		// A title with an apostrophe, which InfoFilter later finds in a different letter case.
		Message a = Saved(NewMessage(node, true, title: "Отчет о'квартале", task: "Zadacha_12"));
		Message b = Saved(NewMessage(node, true, task: "Zadacha_2"));
		Message c = Saved(NewMessage(node, false));

		List<string> Find(MessagesSqlFilter f) => DbWorker.GetMessagesList(f, false, out Result result).Select(m => m.Id).ToList();
		// The list order is not fixed, so the result is sorted with b last (false sorts before
		// true). The outbox message c is not listed by this filter.
		Assert.Equal(new[] { a.Id, b.Id }, Find(new MessagesSqlFilter { NodeId = node }).OrderBy(i => i == b.Id));
		// IoType.Out with RequestReceipt false finds only the outbox message c.
		Assert.Equal(new[] { c.Id }, Find(new MessagesSqlFilter { NodeId = node, IoTypeFilter = IoType.Out, RequestReceipt = false }));
		// InfoFilter ignores case and accepts the apostrophe.
		Assert.Equal(new[] { a.Id }, Find(new MessagesSqlFilter { NodeId = node, InfoFilter = "о'КВАРТАЛЕ" }));
		// TaskFilter matches part of the name: "a_2" is in Zadacha_2 but not in Zadacha_12 or
		// Zadacha_3.
		Assert.Equal(new[] { b.Id }, Find(new MessagesSqlFilter { NodeId = node, TaskFilter = "a_2" }));
		// As in the first query, c is not listed without IoTypeFilter, so today's range gives only
		// a and b.
		Assert.Equal(2, Find(new MessagesSqlFilter { NodeId = node, DateFrom = DateTime.Today, DateTo = DateTime.Today }).Count);
		Assert.Empty(Find(new MessagesSqlFilter { NodeId = node, DateTo = DateTime.Today.AddDays(-1) }));
		// MsgIds is a comma list of DbIds that may end with ", ". The NodeId "ignored" does not
		// exclude b.
		Assert.Equal(new[] { b.Id }, Find(new MessagesSqlFilter { MsgIds = b.DbId + ", ", NodeId = "ignored" }));
	}

	[Fact]
	public void FollowsTheCorrelatedChain()
	{
		string node = TestEnv.SavedNode().NodeId;
		Message request = Saved(NewMessage(node, false));
		Message reply = Saved(NewMessage(node, true, request.Id));
		Message answer = Saved(NewMessage(node, false, reply.Id));
		Message unrelated = Saved(NewMessage(node, true));

		var expected = new[] { request.Id, reply.Id, answer.Id }.OrderBy(i => i);
		// Called from the first message with true and from the last with false, the result is the
		// same three messages, and unrelated is left out.
		Assert.Equal(expected, DbWorker.GetCorrelatedMessages(request, true, out Result result).Select(m => m.Id).OrderBy(i => i));
		Assert.Equal(expected, DbWorker.GetCorrelatedMessages(answer, false, out result).Select(m => m.Id).OrderBy(i => i));

		// A parent missing from the database stands in the chain with its id and direction.
		Message orphan = NewMessage(node, true, Guid.NewGuid().ToString());
		// The last element is built only from the orphan's CorrelationId. For this inbox orphan it
		// is not an inbox.
		Message stub = DbWorker.GetCorrelatedMessages(orphan, false, out result).Last();
		Assert.Equal(orphan.CorrelationId, stub.Id);
		Assert.False(stub.IsInbox);
	}

	[Fact]
	public void ChainIsWholeFromAMiddleMessage()
	{
		string node = TestEnv.SavedNode().NodeId;
		Message request = Saved(NewMessage(node, false));
		Message reply = Saved(NewMessage(node, true, request.Id));
		Message answer = Saved(NewMessage(node, false, reply.Id));
		Message last = Saved(NewMessage(node, true, answer.Id));

		var expected = new[] { request.Id, reply.Id, answer.Id, last.Id }.OrderBy(i => i);
		// Starting from the middle message reply, the chain reaches both the earlier request and
		// the two later messages.
		Assert.Equal(expected, DbWorker.GetCorrelatedMessages(reply, false, out Result result).Select(m => m.Id).OrderBy(i => i));
	}

	[Fact]
	public void ReplySavedBeforeItsParentIsLinkedOnceTheParentIsSaved()
	{
		string node = TestEnv.SavedNode().NodeId;
		// request is only built here, so reply is stored while its correlation id matches no saved
		// message.
		Message request = NewMessage(node, false);
		Message reply = Saved(NewMessage(node, true, request.Id));
		Saved(request);

		// Saving the parent afterwards sets the reply's correlation_msg_id to the parent's DbId.
		Assert.Equal<object>(request.DbId, Scalar("SELECT correlation_msg_id FROM tr_msg_in WHERE id = @id", reply.DbId));
	}

	[Fact]
	public void DeletesByListAndByPeriodQueuingFileDeletion()
	{
		string node = TestEnv.SavedNode().NodeId;
		Message a = Saved(NewMessage(node, true));
		Message b = Saved(NewMessage(node, true));
		Message c = Saved(NewMessage(node, false));

		// Deleting a by list leaves b in place.
		DbWorker.DeleteMessages(new List<Message> { a }, true, false, out Result result);
		Assert.Null(DbWorker.GetMessage(a.Id, true, out result));
		Assert.NotNull(DbWorker.GetMessage(b.Id, true, out result));

		// A period from today to tomorrow, covering both directions, removes b and c.
		DbWorker.DeleteMessages(new Messages2Delete { Inbox = true, Outbox = true, NodeId = node,
			DateFrom = DateTime.Today, DateTo = DateTime.Today.AddDays(1) }, true, out result);
		Assert.True(result.IsOk, result.ToString());
		Assert.Empty(DbWorker.GetMessagesList(new MessagesSqlFilter { NodeId = node }, false, out result));
		Assert.Null(DbWorker.GetMessage(c.Id, false, out result));

		// Each deletion queued one DeleteMessagesFiles request whose Messages2Delete names one
		// message. They come back in the order a, b, c, with Inbox true for the two inbox
		// messages.
		var deletions = DbWorker.GetRequests(new RequestSqlFilter { NodeId = node, TypesFilter = { RequestType.DeleteMessagesFiles } }, out result)
			.Select(r => (Messages2Delete)r.Param).ToList();
		Assert.Equal(new[] { a.Id, b.Id, c.Id }, deletions.Select(d => d.MsgIds));
		Assert.Equal(new[] { true, true, false }, deletions.Select(d => d.Inbox));
	}
}
