namespace AgentCore
{
    /// <summary>
    /// Ключи основных параметров базы данных
    /// </summary>
    public static class Params
    {
        /// <summary>
        /// Ключ параметра версии базы данных
        /// </summary>
        public const string DbVersion = "db_version";

        /// <summary>
        /// Версия схемы
        /// </summary>
        public const string ScVersion = "sc_version";

        /// <summary>
        /// Идентификатор узла
        /// </summary>
        public const string Node = "nodeid";
    }
}
