/*
 * Exposes the Windows Shlwapi StrFormatByteSize function, which turns a byte count into readable
 * text such as KB or MB.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AgentCore
{
    /// <summary>
    /// Вызовы PInvoke из Shlwapi.dll
    /// </summary>
    public static class UtilsPInvoke
    {
        /// <summary>
        /// The text is written into the caller's StringBuilder, sized by bufferSize.
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto)]
        public static extern long StrFormatByteSize(
            long fileSize,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder buffer, int bufferSize);
    }
}
