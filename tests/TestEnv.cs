using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AgentCore;
using NLog;
using NLog.Targets;
using Xunit;

// DbWorker keeps one connection config for the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The database server from PGHOST, PGPORT, PGUSER and PGPASSWORD, the logs and the event log
/// (MONO_EVENTLOG_TYPE=local:FOLDER) as the tests read them.
/// </summary>
static class TestEnv
{
	private static DbConfig shared;
	private static int nodeCount;

	public static DbConfig ServerConfig(string dbName) => new DbConfig
	{
		Address = Environment.GetEnvironmentVariable("PGHOST") + ":" + Environment.GetEnvironmentVariable("PGPORT"),
		User = Environment.GetEnvironmentVariable("PGUSER"),
		Password = Environment.GetEnvironmentVariable("PGPASSWORD"),
		DbName = dbName
	};

	public static string NewDbName() => "agent_t_" + Guid.NewGuid().ToString("N").Substring(0, 8);

	/// <summary>A new database at the current version, made the current config.</summary>
	public static DbConfig NewDb()
	{
		DbConfig config = ServerConfig(NewDbName());
		DbWorker.SetConfig(config);
		DbUtil.CreateDb(config, out Result result, _ => { });
		Assert.True(result.IsOk, result.ToString());
		return config;
	}

	/// <summary>One database for the tests that only add rows, made the current config again.</summary>
	public static DbConfig SharedDb()
	{
		if (shared == null)
			shared = NewDb();
		else
			DbWorker.SetConfig(shared);
		return shared;
	}

	public static string NewNodeId() => "n" + DateTime.Now.ToString("HHmmss") + (++nodeCount);

	/// <summary>A portal config saved in the shared database.</summary>
	public static PortalConfig SavedNode(bool isMain = false)
	{
		SharedDb();
		string nodeId = NewNodeId();
		var config = new PortalConfig
		{
			NodeId = nodeId,
			Url = isMain ? Commons.PortalUrl : Commons.PortalTestUrl,
			Username = nodeId + "_login",
			Password = "pwd",
			IsNew = true
		};
		DbWorker.SavePortalConfig(config, out Result result);
		Assert.True(result.IsOk, result.ToString());
		return config;
	}

	public static string NewTempDir()
	{
		string dir = Path.Combine(Path.GetTempPath(), "agent_t_" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>The file NLog's main log is written to now.</summary>
	public static string MainLogText() => LogText("mainLog");

	public static string LogText(string target)
	{
		var fileTarget = (FileTarget)LogManager.Configuration.FindTargetByName(target);
		string path = fileTarget.FileName.Render(LogEventInfo.CreateNullEvent());
		if (!File.Exists(path)) return "";
		using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		return reader.ReadToEnd();
	}

	/// <summary>Entries of an event log written since the given time.</summary>
	public static List<EventLogEntry> EventEntries(string log, DateTime since)
	{
		using var eventLog = new EventLog(log);
		return eventLog.Entries.Cast<EventLogEntry>().Where(e => e.TimeGenerated >= since).ToList();
	}

	public static void WaitFor(Func<bool> condition, int seconds)
	{
		var till = DateTime.Now.AddSeconds(seconds);
		while (!condition() && DateTime.Now < till)
			System.Threading.Thread.Sleep(100);
	}
}
