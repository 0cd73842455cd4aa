namespace AgentCore
{
    /// <summary>
    /// Событие происходит по завершении процесса
    /// </summary>
    public delegate void ProcessFinished(bool result, string info);

    /// <summary>
    /// Событие содержит информацию о действии
    /// </summary>
    public delegate void ProcessInfo(string info);
}
