/*
 * Plain data contracts for one probe: a TaskInfo goes in, a data_b comes out, and a SubmitRequest
 * carries the probe-point id. The property names stay lowercase as written, and System.Text.Json
 * matches names case-sensitively by default, so task JSON keys must be spelled exactly the same.
 * The sub-objects and lists of requests and results start non-null, so callers can fill them
 * without checks.
 */
using System.Collections.Generic;

namespace Speeder.Entitys
{
    /// <summary>
    /// 探测任务
    /// </summary>
    public class TaskInfo
    {
        public string url { get; set; }
        /// <summary>
        /// The tests expect the connection to go to this address while the Host header still
        /// carries the URL's host name.
        /// </summary>
        public string ip { get; set; }                  //指定响应IP
        /// <summary>
        /// In the tests, 3 follows a 301 to its target and 0 stops at the 301 itself.
        /// </summary>
        public int redirect { get; set; }               //最大重定向次数，0不跟随
        public int connect_timeout { get; set; }        //连接超时(秒)
        public int task_type { get; set; }              //0 web  1 文件
        public int time_out { get; set; }               //处理超时(秒)
        public string cookie { get; set; }
        public string ua { get; set; }
        /// <summary>
        /// In the tests, a 1000 cap on a 500000-byte body gives a down_size of at least 1000 and
        /// below 500000, so the cap is not an exact byte count.
        /// </summary>
        public int resp_size { get; set; }              //最大接收量，0 为默认
        public string range { get; set; }
        public int qtype { get; set; }                  //0 get  1 post  2 head
        public string post_field { get; set; }
        public string correct_str { get; set; }
        public string error_str { get; set; }
    }

    /// <summary>
    /// 提交请求
    /// </summary>
    public class SubmitRequest
    {
        /// <summary>
        /// Starts non-null so the probe id can be written into data.did directly.
        /// </summary>
        public submit_data data { get; set; } = new submit_data();
    }

    public class submit_data
    {
        public string did { get; set; }                 //探测点标识
    }

    /// <summary>
    /// 探测结果
    /// </summary>
    public class data_b
    {
        /// <summary>
        /// In the tests, a .invalid host gives 1, a closed port gives 2, a listener that never
        /// answers with time_out 1 gives 3, and an empty reply gives 4.
        /// </summary>
        public int sys_code { get; set; }               //0 完成 1 无法解析 2 无法连接 3 超时 4 无数据 99 其他
        public resp_info resp_info { get; set; } = new resp_info();
    }

    /// <summary>
    /// 响应数据，时间单位毫秒
    /// </summary>
    public class resp_info
    {
        public double redirect_time { get; set; }
        public double dns { get; set; }
        public double connect { get; set; }
        public double send_req { get; set; }
        public double wait_resp { get; set; }
        public double receive { get; set; }
        public double resp_time { get; set; }
        /// <summary>
        /// The tests use the body "hello world". Correct "missing" with no error string gives 1,
        /// "hello" with "world" gives 2, and "missing" with "world" gives 3.
        /// </summary>
        public int resp_result { get; set; }            //0 正确 1 正确串未匹配 2 均匹配 3 仅错误串匹配
        public int down_size { get; set; }
        /// <summary>
        /// One entry per response header block; the tests expect two after a followed redirect,
        /// with the 301 first.
        /// </summary>
        public List<string> header { get; set; } = new List<string>();
        public List<string> resp_ip { get; set; } = new List<string>();
    }
}
