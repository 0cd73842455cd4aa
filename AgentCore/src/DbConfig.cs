using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace AgentCore;

public class DbConfig : XmlSerializible<DbConfig>, ICloneable
{
	public string Address;
	public string User;
	public string Password;
	public string DbName;
	public string NodeId;
	public PgSslMode SslMode;

	public string DbEncoding = "UTF8";
	public string DebugLogDays = "5";

	[XmlIgnore]
	public int DbExtVersion;

	[XmlIgnore]
	public bool IsNeedSave;
    [XmlIgnore]
    public bool IsCreateDb;

    [XmlIgnore]
	private const string DefaultEncoding = "UTF8";
	
	[XmlIgnore]
	public const string AddressPattern = "server1[:port1][,server2[:port2]]...";

	[XmlIgnore]
	private bool IsMultihost => !String.IsNullOrEmpty(Address) && Address.Contains(",");

	[XmlIgnore]
	private string MultihostFeature => IsMultihost ? ";Target Session Attributes=prefer-primary" : "";

	[XmlIgnore]
	private string SslModeFeature => !PgSslMode.NotSet.Equals(SslMode) ? "; SSL Mode=" + SslMode.ToString() + (PgSslMode.require.Equals(SslMode) ? "; Trust Server Certificate=true" : "") : "";

	public bool IsValid()
	{
		return IsAddressValid(Address) && !String.IsNullOrEmpty(User) && !String.IsNullOrEmpty(Password) && !String.IsNullOrEmpty(DbName);
	}

	private static bool IsHostValid(string host)
	{
		if (string.IsNullOrWhiteSpace(host)) return false;

		if (!host.Contains(":")) return true;

		string[] servPair = host.Split(':');

		if (servPair.Length > 2) return false;

		//check server adress
		if (string.IsNullOrWhiteSpace(servPair[0])) return false;
					
		//check port
		if (!IsPortCorrect(servPair[1])) return false;

		return true;
	}

	public static bool IsAddressValid(string address)
	{
		if(string.IsNullOrWhiteSpace(address)) 
			return false;

		return address.Split(',').All(IsHostValid);
	}

	public void CheckIsValid()
	{
		if (!IsAddressValid(Address))
			throw new RctException(ErrorCode.User, "Неверный формат адреса сервера БД, используйте '" + AddressPattern + "'");

		Utils.CheckParamEmpty(User, "Не задан логин");
		Utils.CheckParamEmpty(Password, "Не задан пароль");
		Utils.CheckParamEmpty(DbName, "Не задано название БД");
	}
    
	private static bool IsPortCorrect(string port)
	{ return String.IsNullOrEmpty(port) || (port.Length <= 5 && Utils.IsDigits(port)); }

	public int GetDebugLogDays()
	{
		if (string.IsNullOrWhiteSpace(DebugLogDays) || !Utils.IsDigits(DebugLogDays.Trim())) return 0;
		return int.Parse(DebugLogDays.Trim());
	}

	public string ConnString
	{
		get { return "Host=" + Address + "; Username=" + User + "; Password=" + Password + "; Database=" + DbName + MultihostFeature + "; Encoding=" + (string.IsNullOrEmpty(DbEncoding) ? DefaultEncoding : DbEncoding) + SslModeFeature; }
	}

	public string ShortStr
	{
		get { return "'" + DbName + "' (" + Address + ")"; }
	}

	public static DbConfig ReadConfig(string configFileName)
	{
		if (!File.Exists(configFileName))
			throw new Exception("Не найден файл настроек подключения к БД: '" + configFileName + "'");

		using (FileStream fs = File.OpenRead(configFileName))
		{
			DbConfig res = Deserialize(fs);
			fs.Close();

			if (res != null)
				res.Password = Decrypt(res.Password);

			return res;
		}
	}

	public void SaveConfig(string dbConfigFile, DbConfigPasswordSaveType psType)
	{ SaveConfig(this, dbConfigFile, psType); }

	private static void SaveConfig(DbConfig dbConfig, string dbConfigFile, DbConfigPasswordSaveType psType)
	{
		if (File.Exists(dbConfigFile)) File.Delete(dbConfigFile);
		using (FileStream fs = File.OpenWrite(dbConfigFile))
		{
			DbConfig tmpConfig = (DbConfig)dbConfig.Clone();

			switch (psType)
			{
				case DbConfigPasswordSaveType.Encrypted:
					tmpConfig.Password = Crypt(dbConfig.Password);
					break;
				case DbConfigPasswordSaveType.Masked:
					tmpConfig.Password = "********";
					break;
			}
			
			tmpConfig.Serialize(fs);
			fs.Close();
		}
	}

	public object Clone()
	{
		return this.MemberwiseClone();
	}

	private static string Crypt(string text)
	{
		return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(text), null, DataProtectionScope.LocalMachine));
	}

	private static string Decrypt(string text)
	{
		try
        {
			return Encoding.Unicode.GetString(
				ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.LocalMachine));
		}
		catch (Exception ex)
		{
			AnLogger.Error(false, "Ошибка расшифровки пароля", ex);
			return null;
		}
	}
}
