// Stand-in for the licence server's answer: the server is not reached from here, so a licence is
// never confirmed; the info tells only whether a key is given.
namespace AgentCore
{
    /// <summary>
    /// Сведения о лицензии конфигурации. Лицензию проверяет сервер лицензий, к которому эта
    /// программа не обращается, поэтому лицензия здесь никогда не считается действительной.
    /// </summary>
    public class LicenseInfo
    {
        public readonly bool HasKey;

        public LicenseInfo(bool hasKey)
        {
            HasKey = hasKey;
        }

        public override string ToString()
        {
            return HasKey ? "лицензия не подтверждена" : "лицензионный ключ не задан";
        }
    }

    public static class LicenseUtil
    {
        public static LicenseInfo GetLicenseInfo(string username, string key)
        {
            return new LicenseInfo(!string.IsNullOrWhiteSpace(key));
        }
    }
}
