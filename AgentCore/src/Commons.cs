using System;

namespace AgentCore;

//constants
public static class Commons
{
	public const string CServiceName = "VPBRAgentService";
	public const string PassportFileName = "passport.xml";

	private const int Release = 19;
	private const int MainVersion = 1;
	public const int DbVersion = 2;

	public const string PortalUrl = "https://portal5.cbr.ru/back/rapi2";
	public const string PortalTestUrl = "https://portal5test.cbr.ru/back/rapi2";

	/// <summary>
	/// Gives "1.2.19" with the current constants.
	/// </summary>
	public static string Version { get { return $"{MainVersion}.{DbVersion}.{Release}"; } }

	public const string AppNameConfig = "VPBRAgentConfig";
	public const string AppNameService = "VPBRAgent";

	/// <summary>
	/// 86400.
	/// </summary>
	public const int TwentyFourHourInSeconds = 24 * 60 * 60; 

	public const int TaskCheckPeriodSeconds = 30;
	public const int DateFromDepth = 7;

	/// <summary>
	/// A semicolon-separated list of dictionary names.
	/// </summary>
	public const string DictonariesDefaultList = "Справочник адресатов 2 уровня;Справочник адресатов 3 уровня;Справочник Тематики 1 уровня;Рубрики САДД для формы";
}
