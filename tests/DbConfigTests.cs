/*
 * Covers DbConfig and ConfigUtils. It checks how the connection string is built and how the
 * password is saved in plain, encrypted or masked form and read back. It checks which address,
 * user and database values pass validation and how debug log days are parsed. It also checks
 * writing templates and installing db.config in the current folder. The last test changes the
 * process current directory, so it restores it in finally.
 */
using System;
using System.IO;
using AgentCore;
using Xunit;

public class DbConfigTests
{
	[Fact]
	public void SavesPlainEncryptedAndMaskedAndReadsBack()
	{
		string dir = TestEnv.NewTempDir();
		// The address may list several hosts with optional ports separated by commas. The
		// connection string below shows the whole address going into Host= unchanged.
		var config = new DbConfig { Address = "db1:5432,db2", User = "u", Password = "p@ss", DbName = "agent", SslMode = PgSslMode.require };
		Assert.True(config.IsValid());
		// SslMode require adds SSL Mode=require together with Trust Server Certificate=true, and
		// prefer-primary is always present.
		Assert.Equal("Host=db1:5432,db2; Username=u; Password=p@ss; Database=agent;Target Session Attributes=prefer-primary; " +
			"Encoding=UTF8; SSL Mode=require; Trust Server Certificate=true", config.ConnString);

		string encrypted = Path.Combine(dir, "enc.config"), plain = Path.Combine(dir, "plain.config"), masked = Path.Combine(dir, "masked.config");
		config.SaveConfig(encrypted, DbConfigPasswordSaveType.Encrypted);
		config.SaveConfig(plain, DbConfigPasswordSaveType.Plain);
		config.SaveConfig(masked, DbConfigPasswordSaveType.Masked);

		// An encrypted save hides the password, and ReadConfig restores it together with the other
		// fields and the SSL mode.
		Assert.DoesNotContain("p@ss", File.ReadAllText(encrypted));
		DbConfig read = DbConfig.ReadConfig(encrypted);
		Assert.Equal("p@ss", read.Password);
		Assert.Equal(config.ShortStr, read.ShortStr);
		Assert.Equal(PgSslMode.require, read.SslMode);
		// Plain writes the password as is, and Masked writes eight asterisks.
		Assert.Contains("<Password>p@ss</Password>", File.ReadAllText(plain));
		Assert.Contains("<Password>********</Password>", File.ReadAllText(masked));
		// A config read as a saved one always has its password decrypted: a plain one has none.
		Assert.Null(DbConfig.ReadConfig(plain).Password);
		// Reading a file that does not exist throws.
		Assert.Throws<Exception>(() => DbConfig.ReadConfig(Path.Combine(dir, "none.config")));
	}

	/// <summary>
	/// Cases: an empty address, a port of 123456, two colons, an empty user or an empty database
	/// name are all invalid. A bare host with no port is valid.
	/// </summary>
	[Theory]
	[InlineData("", "u", "p", "d", false)]
	[InlineData("host:123456", "u", "p", "d", false)]
	[InlineData("host:5432:1", "u", "p", "d", false)]
	[InlineData("host:5432", "", "p", "d", false)]
	[InlineData("host:5432", "u", "p", "", false)]
	[InlineData("host", "u", "p", "d", true)]
	public void ValidatesAddressAndRequiredFields(string address, string user, string password, string dbName, bool valid)
	{
		var config = new DbConfig { Address = address, User = user, Password = password, DbName = dbName };
		Assert.Equal(valid, config.IsValid());
		// IsValid and CheckIsValid must agree: valid input passes without throwing, and invalid
		// input throws RctException with ErrorCode.User.
		if (valid)
			config.CheckIsValid();
		else
			Assert.Equal(ErrorCode.User, Assert.Throws<RctException>(() => config.CheckIsValid()).Error);
	}

	[Fact]
	public void DebugLogDaysReadsDigitsOnly()
	{
		// Spaces around the number are trimmed. "-1" and null both give 0.
		Assert.Equal(7, new DbConfig { DebugLogDays = " 7 " }.GetDebugLogDays());
		Assert.Equal(0, new DbConfig { DebugLogDays = "-1" }.GetDebugLogDays());
		Assert.Equal(0, new DbConfig { DebugLogDays = null }.GetDebugLogDays());
	}

	[Fact]
	public void ConfigUtilsWritesTemplatesAndInstallsEncryptedConfig()
	{
		// The template and install calls use relative file names, so the test works inside a temp
		// folder.
		string saved = Environment.CurrentDirectory;
		Environment.CurrentDirectory = TestEnv.NewTempDir();
		try
		{
			ConfigUtils.SaveConfigTemplate("node1");
			Assert.Contains(Commons.PortalUrl, File.ReadAllText(ConfigUtils.TmplPortalFileName));
			// The db template carries the default database name vpbragent_db.
			Assert.Contains("<DbName>vpbragent_db</DbName>", File.ReadAllText(ConfigUtils.TmplDbFileName));

			string message = ConfigUtils.InstallDbConfigFromTemplate("db.config", false);
			// Mono has no file ACLs: the message is the one of that failure, after the config is written.
			Assert.Equal(new PlatformNotSupportedException().Message, message);
			// The installed db.config reads back with the template's password, "1".
			Assert.Equal("1", DbConfig.ReadConfig("db.config").Password);

			// A template without an address is refused.
			new DbConfig { User = "u", Password = "p", DbName = "d" }.SaveConfig(ConfigUtils.TmplDbFileName, DbConfigPasswordSaveType.Plain);
			File.Delete("db.config");
			Assert.StartsWith("User Неверный формат файла конфигурации", ConfigUtils.InstallDbConfigFromTemplate("db.config", false));
			Assert.False(File.Exists("db.config"));
		}
		finally
		{
			Environment.CurrentDirectory = saved;
		}
	}
}
