using Speeder.LibCurlNet;

namespace Speeder.Core
{
    /// <summary>
    /// 任务管理
    /// </summary>
    public static class TaskManager
    {
        //已加载的 libcurl 不低于 7.19.4 (支持 CURLOPT_PROTOCOLS / CURLOPT_REDIR_PROTOCOLS)
        public static bool m_curlver_7_19_4 = Curl.VersionNum >= 0x071304;
    }
}
