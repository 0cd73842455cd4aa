/*
 * Runs against a live PostgreSQL server prepared by TestEnv. A new database must report
 * Commons.DbVersion and store parameters. CreateDb on an existing database must fail without
 * touching it. An upgrade from a bare base schema at version 0 must convert old filter and rule
 * rows into the current rule model.
 */
using System.Reflection;
using AgentCore;
using Xunit;

public class DatabaseTests
{
	[Fact]
	public void CreateDbMakesDatabaseAtCurrentVersionAndParametersReadBack()
	{
		TestEnv.NewDb();
		Assert.Equal(Commons.DbVersion, DbWorker.GetDatabaseVersion(out Result result));
		Assert.True(result.IsOk);
		Assert.True(DbWorker.CheckDatabaseConnection(out result, false));

		// Saving the same parameter twice overwrites it, so the second value, 18, is what reads
		// back.
		DbWorker.SaveParameter(Params.Node, "17", out result);
		DbWorker.SaveParameter(Params.Node, "18", out result);
		Assert.Equal(18, DbWorker.GetDatabaseParameterInt(Params.Node, -1, out result));
		// A value that is not a number, like a missing key, yields the supplied default of -1.
		DbWorker.SaveParameter(Params.ScVersion, "x1", out result);
		Assert.Equal(-1, DbWorker.GetDatabaseParameterInt(Params.ScVersion, -1, out result));
		Assert.Equal(-1, DbWorker.GetDatabaseParameterInt("missing", -1, out result));
	}

	[Fact]
	public void CreateDbOnExistingDatabaseFailsAndKeepsIt()
	{
		DbConfig config = TestEnv.SharedDb();
		// The shared database already exists, so CreateDb reports ErrorCode.DbData and the version
		// stays current.
		DbUtil.CreateDb(config, out Result result, _ => { });
		Assert.Equal(ErrorCode.DbData, result.Error);
		Assert.Equal(Commons.DbVersion, DbWorker.GetDatabaseVersion(out result));
	}

	[Fact]
	public void UpgradeDbBringsVersionZeroUpAndMigratesOldRules()
	{
		DbConfig config = TestEnv.ServerConfig("postgres");
		DbWorker.SetConfig(config);
		string dbName = TestEnv.NewDbName();
		DbWorker.CreateDatabase(dbName, config.User, out Result result);
		Assert.True(result.IsOk, result.ToString());
		config.DbName = dbName;
		DbWorker.SetConfig(config);
		// The private BaseDbScript constant is read by reflection to build a schema that has not
		// been upgraded.
		string baseScript = (string)typeof(DbUtil).GetField("BaseDbScript", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
		DbWorker.ExecuteScript(baseScript, true, out result);
		// Old-style rows: one filter with a task name parameter and one rule pointing at it with a
		// folder. The assertions below show what they become.
		DbWorker.ExecuteScript("INSERT INTO tr_filters (id, name, io_type, param) VALUES (1, 'old', 1, 'Zadacha_2');" +
			"INSERT INTO tr_rules (tr_node_id, tr_filter_id, action, action_param) VALUES ('oldnode', 1, 2, '/srv/out');", false, out result);
		Assert.True(result.IsOk, result.ToString());
		// This bare schema gives a version of -1 before the upgrade.
		Assert.Equal(-1, DbWorker.GetDatabaseVersion(out result));

		// Upgrading from version 0 must reach Commons.DbVersion and turn the old rule into one
		// rule with a single filter and a single action.
		DbUtil.UpgradeDb(config, 0, out result, _ => { });
		Assert.True(result.IsOk, result.ToString());
		Assert.Equal(Commons.DbVersion, DbWorker.GetDatabaseVersion(out result));

		MessageRule rule = Assert.Single(DbWorker.GetMsgRules("oldnode", out result));
		Assert.Equal("old", rule.Name);
		Assert.Equal(RuleIoType.Outbox, rule.IoType);
		MsgFilter filter = Assert.Single(rule.Filters.List);
		Assert.Equal(FilterKey.Taskname, filter.Key);
		Assert.Equal("Zadacha_2", filter.Param);
		MsgAction action = Assert.Single(rule.Actions.List);
		Assert.Equal(ActionKey.Unload, action.Key);
		Assert.Equal("/srv/out", action.Param);
		// Upgraded rules are left alone by a second run.
		Assert.Equal(0, DbWorker.UpgradeMsgRules(out result));
	}
}
