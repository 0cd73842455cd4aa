/*
 * Round-trips portal configs through DbWorker against the test database. It covers save, read,
 * list and delete, the duplicate checks before saving, and the stored receive time, live
 * timestamp, quota and dictionaries. TestEnv.SavedNode gives each test a node of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgentCore;
using Xunit;

public class PortalConfigDbTests
{
	[Fact]
	public void SavesReadsListsAndDeletesWithUpdateRequests()
	{
		PortalConfig saved = TestEnv.SavedNode();
		Assert.False(saved.IsNew);

		PortalConfig read = DbWorker.GetPortalConfig(saved.NodeId, out Result result);
		Assert.Equal(saved.ToString(), read.ToString());
		Assert.Equal(saved.Password, read.Password);
		// A receive time that was never set reads back as DefaultLastRecvTime.
		Assert.True(read.IsTest);
		Assert.Equal(PortalConfig.DefaultLastRecvTime, read.LastRecvTime);
		Assert.Contains(DbWorker.GetNodesList(out result), n => n.NodeId == saved.NodeId);
		Assert.Single(DbWorker.GetNodesList(saved.NodeId, out result));

		read.SendActive = true;
		DbWorker.SavePortalConfig(read, out result);
		Assert.True(DbWorker.GetPortalConfig(saved.NodeId, out result).SendActive);

		// Deleting a config leaves its requests behind. The save in SavedNode, the resave and the
		// delete each leave one pending UpdatePortalConfig request, three in all.
		DbWorker.DeletePortalConfig(saved.NodeId, out result);
		Assert.True(result.IsOk, result.ToString());
		Assert.Null(DbWorker.GetPortalConfig(saved.NodeId, out result));
		List<Request> requests = DbWorker.GetRequests(RequestState.All, saved.NodeId, out result);
		Assert.Equal(3, requests.Count);
		Assert.All(requests, r => Assert.Equal(RequestType.UpdatePortalConfig, r.Type));
		Assert.All(requests, r => Assert.Equal(RequestState.Pending, r.State));
	}

	[Fact]
	public void RefusesDuplicateNameOrLoginOnTheSamePortal()
	{
		PortalConfig saved = TestEnv.SavedNode();
		// A new config may not reuse a name. A login, compared without case, is refused only on
		// the same portal URL, so moving to the other URL passes.
		var sameName = new PortalConfig { NodeId = saved.NodeId, Username = "other", Url = Commons.PortalTestUrl, IsNew = true };
		Assert.StartsWith("Конфигурация с таким названием уже существует",
			DbWorker.CheckPortalConfigCanBeSaved(sameName, out Result result).Message);

		var sameLogin = new PortalConfig { NodeId = TestEnv.NewNodeId(), Username = saved.Username.ToUpper(), Url = Commons.PortalTestUrl, IsNew = true };
		Result refusal = DbWorker.CheckPortalConfigCanBeSaved(sameLogin, out result);
		Assert.Equal(ErrorCode.User, refusal.Error);
		Assert.StartsWith("Конфигурация с таким логином уже существует", refusal.Message);

		sameLogin.Url = Commons.PortalUrl;
		Assert.True(DbWorker.CheckPortalConfigCanBeSaved(sameLogin, out result).IsOk);

		// An existing config is not compared with itself, so saved passes, while other, which
		// takes saved's login, is refused.
		PortalConfig other = TestEnv.SavedNode();
		other.Username = saved.Username;
		Assert.False(DbWorker.CheckPortalConfigCanBeSaved(other, out result).IsOk);
		Assert.True(DbWorker.CheckPortalConfigCanBeSaved(saved, out result).IsOk);
		Assert.True(result.IsOk);
	}

	[Fact]
	public void KeepsReceiveAndLiveTimesQuotaAndDictionaries()
	{
		PortalConfig node = TestEnv.SavedNode();
		node.LastRecvTime = new DateTime(2026, 3, 4, 5, 6, 7);
		DbWorker.SaveLastRecvTime(node, out Result result);
		Assert.Equal(node.LastRecvTime, DbWorker.GetPortalConfig(node.NodeId, out result).LastRecvTime);

		DbWorker.SaveLiveTs(out result);
		Assert.InRange(DbWorker.GetLiveTs(out result), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

		// There is no quota data until UpdateQuotaInfo stores some. 255 used of 1000 reads back as
		// 74% free.
		Assert.False(DbWorker.GetQuotaInfo(node.NodeId, out result).HasData);
		DbWorker.UpdateQuotaInfo(node.NodeId, new Quota { TotalQuota = 1000, UsedQuota = 255, MessageSize = 10 }, out result);
		Quota quota = DbWorker.GetQuotaInfo(node.NodeId, out result);
		Assert.True(quota.HasData);
		Assert.Equal("74% свободно", quota.ToString());

		var dictionary = new DictionaryInfo
		{
			Id = Guid.NewGuid().ToString(), Text = "Справочник", Date = new DateTime(2026, 1, 2),
			Items = new List<Dictionary<string, string>> { new Dictionary<string, string> { ["Id"] = "1", ["Name"] = "a" } }
		};
		// Saving the same dictionary Id again updates the row, so the second date is the one read
		// back. An unknown Id reads as null.
		DbWorker.UpdateDictionary(node.NodeId, dictionary, out result);
		dictionary.Date = new DateTime(2026, 2, 3);
		DbWorker.UpdateDictionary(node.NodeId, dictionary, out result);
		Assert.True(result.IsOk, result.ToString());
		DictionaryInfo read = DbWorker.GetDictionaryInfo(node.NodeId, dictionary.Id, out result);
		Assert.Equal("Справочник", read.Text);
		Assert.Equal(dictionary.Date, read.Date);
		Assert.Null(DbWorker.GetDictionaryInfo(node.NodeId, "none", out result));
	}
}
