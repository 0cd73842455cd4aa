/*
 * Builds a working database for one node from the command line in a fixed order. It writes the
 * templates, then rewrites the db template with the server taken from the environment. It installs
 * db.config from that template, creates the database only when the version query gives a negative
 * number, then saves a portal config and prints it with its requests. The exit code is 1 when
 * creation fails or the final request listing fails.
 */
using System;
using System.IO;
using AgentCore;

namespace DbSetup;

/// <summary>
/// Makes db.config in the current folder from its template, with the server taken from PGHOST,
/// PGPORT, PGUSER and PGPASSWORD, creates the database, saves a portal config and prints it with
/// the requests of its node.
/// </summary>
public static class Program
{
	public static int Main(string[] args)
	{
		// The node id also forms the portal user name, so the default gives demo_user.
		string nodeId = args.Length > 0 ? args[0] : "demo";

		ConfigUtils.SaveConfigTemplate(nodeId);
		DbConfig template;
		using (FileStream fs = File.OpenRead(ConfigUtils.TmplDbFileName))
			template = DbConfig.Deserialize(fs);
		// An unset variable concatenates as an empty part, so only PGHOST=db gives "db:".
		template.Address = Environment.GetEnvironmentVariable("PGHOST") + ":" + Environment.GetEnvironmentVariable("PGPORT");
		template.User = Environment.GetEnvironmentVariable("PGUSER");
		template.Password = Environment.GetEnvironmentVariable("PGPASSWORD");
		// The template is saved again, with the password in plain text, at the same path that
		// InstallDbConfigFromTemplate reads next.
		template.SaveConfig(ConfigUtils.TmplDbFileName, DbConfigPasswordSaveType.Plain);

		Console.WriteLine(ConfigUtils.InstallDbConfigFromTemplate("db.config", false));
		DbConfig dbConfig = DbConfig.ReadConfig("db.config");
		Console.WriteLine("db.config: " + dbConfig.ShortStr + ", пользователь " + dbConfig.User);

		DbWorker.SetConfig(dbConfig);
		Result result;
		// A negative version is the only case that triggers CreateDb.
		if (DbWorker.GetDatabaseVersion(out _) < 0)
		{
			DbUtil.CreateDb(dbConfig, out result, Console.WriteLine);
			if (!result.IsOk)
			{
				Console.WriteLine(result);
				return 1;
			}
		}
		Console.WriteLine("Версия БД: " + DbWorker.GetDatabaseVersion(out _));

		PortalConfig portalConfig = new PortalConfig
		{
			NodeId = nodeId,
			Url = Commons.PortalTestUrl,
			Username = nodeId + "_user",
			Password = "secret",
			IsNew = true
		};
		portalConfig.CheckIsValid();
		// Two outcomes are checked: refusal says whether saving is allowed, and result says
		// whether the check itself ran. Either failing skips the save and prints the one at fault.
		Result refusal = DbWorker.CheckPortalConfigCanBeSaved(portalConfig, out result);
		if (!refusal.IsOk || !result.IsOk)
			Console.WriteLine("Конфигурация не сохранена: " + (refusal.IsOk ? result : refusal));
		else
			DbWorker.SavePortalConfig(portalConfig, out result);

		// When no config comes back, the read error is printed instead.
		Console.WriteLine(DbWorker.GetPortalConfig(nodeId, out result)?.ConfigInfo ?? result.ToString());
		foreach (Request request in DbWorker.GetRequests(RequestState.All, nodeId, out result))
			Console.WriteLine("  " + request.DescForLog);
		// The exit code follows only the result of GetRequests, the last call.
		return result.IsOk ? 0 : 1;
	}
}
