/*
 * Keeps one static SysConfig that every caller in the process shares and mutates before probing.
 */
namespace Speeder.Core.Business.Global
{
    /// <summary>
    /// 全局变量
    /// </summary>
    public static class GlobalVars
    {
        //探测点配置，由调用方设置
        public static SysConfig m_sys_config = new SysConfig();
    }

    public class SysConfig
    {
        public string Did { get; set; }                 //探测点标识，提交时写入 data.did
    }
}
