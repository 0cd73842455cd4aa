namespace AgentCore
{
    using System.IO;

    /// <summary>
    /// Проверки файлов вложений на диске
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Файл по пути NameFull существует и его длина равна Size
        /// </summary>
        public static bool CheckFileSame(Files file)
        {
            return File.Exists(file.NameFull) && new FileInfo(file.NameFull).Length == file.Size;
        }
    }
}
