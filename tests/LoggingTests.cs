/*
 * Points service and library logging at one temp folder and checks where each level goes. Info and
 * errors go to lib.log, and errors also go to lib_error.log. Debug goes only to lib_debug.log, and
 * only while SwitchDebug holds a non-zero day count. The system flag also writes an Application
 * event log entry under the service name.
 */
using System;
using System.IO;
using System.Linq;
using AgentCore;
using Xunit;

public class LoggingTests
{
	[Fact]
	public void WritesMainErrorAndSwitchedDebugLogsAndSystemEntries()
	{
		string dir = TestEnv.NewTempDir();
		AnLogger.ConfigureServiceLogger(dir);
		AnLogger.ConfigureNLog("lib", dir);
		DateTime since = DateTime.Now;
		string mark = Guid.NewGuid().ToString("N");

		AnLogger.Info("info " + mark);
		AnLogger.Error("error " + mark);
		AnLogger.Debug("debug before " + mark);
		// Switching on twice must still produce exactly one "debug on" line.
		AnLogger.SwitchDebug(3);
		AnLogger.SwitchDebug(3);
		AnLogger.Debug("debug on " + mark);
		// Zero switches debug off again.
		AnLogger.SwitchDebug(0);
		AnLogger.Debug("debug after " + mark);
		AnLogger.Info(true, "system " + mark);
		AnLogger.Info(false, "local " + mark);

		string main = File.ReadAllText(Path.Combine(dir, "logs", "lib.log"));
		string errors = File.ReadAllText(Path.Combine(dir, "logs", "lib_error.log"));
		string debug = File.ReadAllText(Path.Combine(dir, "logs", "lib_debug.log"));
		Assert.Contains("|INFO | info " + mark, main);
		Assert.Contains("|ERROR| error " + mark, main);
		Assert.Contains("error " + mark, errors);
		Assert.DoesNotContain("info " + mark, errors);
		Assert.Single(debug.Split('\n'), line => line.Contains("debug on " + mark));
		Assert.DoesNotContain("debug before " + mark, debug);
		Assert.DoesNotContain("debug after " + mark, debug);
		// No debug text reaches the main log.
		Assert.DoesNotContain("debug", main);

		var entries = TestEnv.EventEntries("Application", since);
		Assert.Contains(entries, e => e.Message.Contains("system " + mark) && e.Source == Commons.CServiceName);
		Assert.DoesNotContain(entries, e => e.Message.Contains("local " + mark));
	}
}
