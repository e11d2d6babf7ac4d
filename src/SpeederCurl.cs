/*
 * Runs one HTTP or HTTPS probe through libcurl for a TaskInfo and turns the outcome into a data_b
 * record. Exec builds and configures a curl handle from the task, then calls Perform. During
 * Perform, libcurl calls back into OnHeaderData, OnWriteData and OnDebug, which fill the header
 * buffer, the body buffer and the list of tried addresses held in instance fields. After Perform
 * returns, GetEncoding, GetHeads and ParseCurlResult read those fields in that order to fill
 * resp_info with headers, IPs, stage timings in milliseconds and a content-match result. Because
 * these buffers and counters live on the instance, one instance serves one probe at a time.
 */
using Speeder.Common;
using Speeder.Core.Business.Global;
using Speeder.Entitys;
using Speeder.LibCurlNet;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Speeder.Core
{
    /// <summary>
    /// curl
    /// </summary>
    public class SpeederCurl
    {
      
        #region 成员变量

        //最大数据接收量
        private const int MAX_DOWN_SIZE = 1048576;

        //额外接收量
        private const int SURPLUS_SIZE = 65536;

        //建立 web请求超时值(秒)
        private const int WEB_CONNECTION_TIMEOUT = 15;

        //建立文件请求超时值(秒)
        private const int FILE_CONNECTION_TIMEOUT = 15;

        //web请求处理超时值(秒)
        private const int WEB_TIMEOUT = 20;

        //文件请求处理超时值(秒)
        private const int FILE_TIMEOUT = 30;

        /// <summary>
        /// Reallocated on every Exec call at MaxReceiveSize + SURPLUS_SIZE bytes. The spare
        /// SURPLUS_SIZE room lets the chunk that crosses the limit still be copied in.
        /// </summary>
        public byte[] ReceiveData;                   //接收缓存
        /// <summary>
        /// Starts at SURPLUS_SIZE bytes and is grown by OnHeaderData whenever incoming header bytes
        /// would not fit.
        /// </summary>
        public byte[] HeadersData;                   //头部缓存

        /// <summary>
        /// Copied from TaskInfo.resp_size after Exec has replaced a zero value with MAX_DOWN_SIZE.
        /// </summary>
        private int CustomFileDown;                  //下载临时文件大小
        /// <summary>
        /// Filled from a meta charset tag by GetEncoding. Once non-empty it is no longer searched
        /// for, so it keeps its value for later Exec calls on the same instance.
        /// </summary>
        private string ResultEncoding = "";          //结果数据编码

        /// <summary>
        /// Exec writes back to this object as well as reading it: a resp_size of 0 is replaced by
        /// MAX_DOWN_SIZE.
        /// </summary>
        private TaskInfo TaskInfo;

        /// <summary>
        /// When ReceiveSize reaches this value, OnWriteData stops the transfer.
        /// </summary>
        private int MaxReceiveSize;                  //最大接收量
        private int ReceiveSize;                     //已接收量
        private int ReceiveHeaderSize;               //已接收头量

        /// <summary>
        /// Filled by OnDebug, with one entry per line, and copied into resp_info.resp_ip by
        /// GetHeads.
        /// </summary>
        public string sIps = string.Empty;   //用于捕获DNS之后的IP
        /// <summary>
        /// Collects debug text until the "Trying" pattern matches, then is emptied.
        /// </summary>
        public string DebugStr = "";//用于捕获IP的字符串

        #endregion
        /// <summary>
        /// The code-page provider lets Encoding.GetEncoding resolve charset names such as gbk taken
        /// from pages. Without it, GetHeads and SetRespResult fall back to Encoding.Default.
        /// </summary>
        static SpeederCurl()
        {
            //gb2312、gbk 等代码页编码
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Only stores the task. Buffers and limits are set up per call in Exec.
        /// </summary>
        public SpeederCurl(TaskInfo task)
        {
            TaskInfo = task;

        }


        #region 公共方法

        /// <summary>
        /// 获取探测数据
        /// </summary>
        /// <param name="sr">请求数据实体</param>
        /// <returns>返回请求响应数据</returns>
        public data_b Exec(SubmitRequest sr)
        {
            // Stays null if anything throws before Perform completes, so callers can receive null.
            data_b dataB = null;
            try
            {
                //curl配置
                Easy myCurl = new Easy();
                // Extra request headers are gathered here and passed to curl only when
                // setHeaderList is true.
                Speeder.LibCurlNet.Slist list = new Speeder.LibCurlNet.Slist();
                bool setHeaderList = false;
                string url = TaskInfo.url;

                //指定响应IP情况下  修改URL
                if (!string.IsNullOrEmpty(TaskInfo.ip))
                {
                    string host = "";
                    // The URL now points at the fixed IP, while the Host header keeps the original
                    // name, so the server still sees the requested host.
                    url = ChangeDomain2Ip(TaskInfo.ip, ref host);
                    list.Append("Host: " + host);
                    setHeaderList = true;
                }


                //基本配置
                myCurl.SetOpt(CURLoption.CURLOPT_URL, url); //设置请求自身
                // CURLOPT_PROTOCOLS is set only when this TaskManager flag is true.
                if(TaskManager.m_curlver_7_19_4 == true)
                {
                    //仅允许 http/https 协议
                    myCurl.SetOpt(CURLoption.CURLOPT_PROTOCOLS, 3);
                }
            
                // Verbose output is what drives OnDebug, which is where the "Trying" lines that
                // fill sIps come from.
                myCurl.SetOpt(CURLoption.CURLOPT_VERBOSE, true);  //输出调试信息
                // Forbidding reuse and forcing a fresh connection make every probe do its own name
                // lookup and connect, so the stage times below are measured each time.
                myCurl.SetOpt(CURLoption.CURLOPT_FORBID_REUSE, true);  //不复用连接
                myCurl.SetOpt(CURLoption.CURLOPT_FRESH_CONNECT, true);  //强制新连接

                // Tests the task's original URL, not the IP-rewritten one; both have the same
                // scheme. Peer verification is switched off for https.
                if (TaskInfo.url.ToLower().IndexOf("https") == 0)
                {
                    //忽略ssl 不验证证书
                    myCurl.SetOpt(CURLoption.CURLOPT_SSL_VERIFYPEER, false);
                    myCurl.SetOpt(CURLoption.CURLOPT_SSL_VERIFYHOST, 1);
                }

                // A positive redirect count turns on following and also caps it. Going past the
                // cap returns CURLE_TOO_MANY_REDIRECTS, which ParseCurlResult treats as success.
                if (TaskInfo.redirect > 0)
                {
                    //自动重定向
                    myCurl.SetOpt(CURLoption.CURLOPT_FOLLOWLOCATION, true);
                    myCurl.SetOpt(CURLoption.CURLOPT_MAXREDIRS, TaskInfo.redirect);
                    if (TaskManager.m_curlver_7_19_4 == true)
                    {
                        //重定向仅允许 http/https 协议
                        myCurl.SetOpt(CURLoption.CURLOPT_REDIR_PROTOCOLS, 3);
                    }
                    // Makes libcurl send a Referer header when it follows a redirect.
                    myCurl.SetOpt(CURLoption.CURLOPT_AUTOREFERER, true);
                }
                else
                {
                    myCurl.SetOpt(CURLoption.CURLOPT_FOLLOWLOCATION, false);
                }

                //响应包含头部
                myCurl.SetOpt(CURLoption.CURLOPT_HEADER, true);

                //缓慢连接
                if (TaskInfo.connect_timeout > 0)
                {
                    // A positive task value wins. Otherwise the timeout is chosen by task_type,
                    // and any task_type other than 0 or 1 leaves libcurl's own default in place.
                    myCurl.SetOpt(CURLoption.CURLOPT_CONNECTTIMEOUT, TaskInfo.connect_timeout);
                }
                else
                {
                    switch (TaskInfo.task_type)
                    {
                        case 0: //web
                            myCurl.SetOpt(CURLoption.CURLOPT_CONNECTTIMEOUT, WEB_CONNECTION_TIMEOUT);
                            break;
                        case 1: //文件
                            myCurl.SetOpt(CURLoption.CURLOPT_CONNECTTIMEOUT, FILE_CONNECTION_TIMEOUT);
                            break;
                    }
                }

                //缓慢传输
                if (TaskInfo.time_out > 0)
                {
                    // The same pattern for the total transfer time: the task value if positive,
                    // otherwise 20 s for web or 30 s for file, otherwise libcurl's default.
                    myCurl.SetOpt(CURLoption.CURLOPT_TIMEOUT, TaskInfo.time_out);
                }
                else
                {
                    switch (TaskInfo.task_type)
                    {
                        case 0: //web
                            myCurl.SetOpt(CURLoption.CURLOPT_TIMEOUT, WEB_TIMEOUT);
                            break;
                        case 1: //文件
                            myCurl.SetOpt(CURLoption.CURLOPT_TIMEOUT, FILE_TIMEOUT);
                            break;
                    }
                }

                //cookie
                if (!string.IsNullOrEmpty(TaskInfo.cookie))
                {
                    myCurl.SetOpt(CURLoption.CURLOPT_COOKIE, TaskInfo.cookie);
                }

                //gzip
                myCurl.SetOpt(CURLoption.CURLOPT_ACCEPT_ENCODING, "");

                if (!string.IsNullOrEmpty(TaskInfo.ua))
                {
                    //用户请求代理
                    myCurl.SetOpt(CURLoption.CURLOPT_USERAGENT, TaskInfo.ua);
                }

                if (TaskInfo.resp_size == 0)
                {
                    // A zero response size becomes 1 MiB. This changes the caller's TaskInfo.
                    TaskInfo.resp_size = MAX_DOWN_SIZE;
                }

                //自定义body大小
                CustomFileDown = TaskInfo.resp_size;

                //比如：0-4999
                if (!string.IsNullOrEmpty(TaskInfo.range))
                {
                    myCurl.SetOpt(CURLoption.CURLOPT_RANGE, TaskInfo.range);
                }

                //确定接受量
                MaxReceiveSize = (CustomFileDown > 0) ? CustomFileDown : MAX_DOWN_SIZE;
                ReceiveData = new byte[MaxReceiveSize + SURPLUS_SIZE];
                // With CURLOPT_HEADER on, libcurl also passes header lines to the write callback,
                // so ReceiveData holds headers followed by the body.
                HeadersData = new byte[SURPLUS_SIZE];

                //请求方式
                switch (TaskInfo.qtype)  //0默认get  1post  2head
                {
                    // A qtype outside 0–2 sets no method option.
                    case 0:
                        myCurl.SetOpt(CURLoption.CURLOPT_HTTPGET, true);
                        break;
                    case 1:
                        myCurl.SetOpt(CURLoption.CURLOPT_POST, true);
                        break;
                    case 2:
                        myCurl.SetOpt(CURLoption.CURLOPT_NOBODY, true);
                        break;
                    default:
                        break;
                }

                // Post data is sent only for qtype 1. The empty "Expect:" header stops libcurl
                // from sending Expect: 100-continue and waiting for the server's reply.
                if (TaskInfo.qtype == 1 && !string.IsNullOrEmpty(TaskInfo.post_field))
                {
                    //data 用于post
                    myCurl.SetOpt(CURLoption.CURLOPT_POSTFIELDS, TaskInfo.post_field);
                    list.Append("Expect:");
                    setHeaderList = true;
                }

                // The header list is attached only if the IP override or a POST body added
                // something to it.
                if (setHeaderList)
                {
                    myCurl.SetOpt(CURLoption.CURLOPT_HTTPHEADER, list);
                }


                //返回
                //调试信息
                Easy.DebugFunction debugFun = new Easy.DebugFunction(OnDebug);
                // The three callbacks write into this instance's fields during Perform, which is
                // why the parsing steps below can run only after it returns.
                myCurl.SetOpt(Speeder.LibCurlNet.CURLoption.CURLOPT_DEBUGFUNCTION, debugFun);  //调试
                //头部
                Easy.HeaderFunction headFun = new Easy.HeaderFunction(OnHeaderData);
                myCurl.SetOpt(Speeder.LibCurlNet.CURLoption.CURLOPT_HEADERFUNCTION, headFun);  //头部
                //体
                Easy.WriteFunction writeFun = new Easy.WriteFunction(OnWriteData);
                myCurl.SetOpt(Speeder.LibCurlNet.CURLoption.CURLOPT_WRITEFUNCTION, writeFun);  //主体

                //执行
                CURLcode cc = myCurl.Perform();
                // The result object exists only after Perform returns without throwing.
                dataB = new data_b();
                // The device id is written onto the request entity, not onto dataB.
                sr.data.did = GlobalVars.m_sys_config.Did;


                //获取meta中 编码
                GetEncoding();

                //获取头部解析数据
                GetHeads(dataB.resp_info);

                //解析数据
                ParseCurlResult(cc, myCurl, dataB);
                // Counts every byte the write callback received, headers included, and can be
                // larger than MaxReceiveSize by up to one chunk.
                dataB.resp_info.down_size = ReceiveSize;
                myCurl.Cleanup();


            }
            catch (Exception e)
            {
                // Failures are only logged. The method then returns null or a partly filled dataB.
                Speeder.Common.Logger.LogError(this, e.Message, e);
            }
            return dataB;
        }

        /// <summary>
        /// Keeps only ';'-separated items that split on '=' into exactly two non-empty parts, each
        /// followed by ';'. For example, "a=1;b=2=3;c=" gives "a=1;". A null input throws inside
        /// the try and yields "".
        /// </summary>
        private string ConvertCookie(string cookie)
        {
            string c = "";
            try
            {
                string[] cs = cookie.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var i in cs)
                {
                    var t = i.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (t.Length == 2)
                    {
                        c = c + t[0] + "=" + t[1] + ";";
                    }

                }
            }
            catch
            {
                c = "";
            }
            return c;
        }

        /// <summary>
        /// Works like ConvertCookie with '&amp;' as the separator, then removes the trailing
        /// '&amp;'. For example, "x=1&amp;y=&amp;z=2" gives "x=1&amp;z=2".
        /// </summary>
        private string ConvertPostFields(string fields)
        {
            string c = "";
            try
            {
                string[] cs = fields.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var i in cs)
                {
                    var t = i.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (t.Length == 2)
                    {
                        c = c + t[0] + "=" + t[1] + "&";
                    }

                }
                if (c.Length > 0 && c.Substring(c.Length - 1).Equals("&"))
                {
                    c = c.Substring(0, c.Length - 1);
                }
            }
            catch
            {
                c = "";
            }
            return c;
        }

        #endregion

        #region curl执行结果
        /// <summary>
        /// 解析curl执行结果
        /// </summary>
        /// <param name="code">curl结果code</param>
        /// <param name="easy">curl 上下文</param>
        /// <param name="dataB">数据</param>
        private void ParseCurlResult(CURLcode code, Easy easy, data_b dataB)
        {
            // With an empty list, as for a host that cannot be resolved, only total and redirect
            // time are read, and only redirect_time is stored.
            string[] fields = new string[] { };
            switch (code)
            {
                case CURLcode.CURLE_OK:
                    dataB.sys_code = 0;
                    fields = new string[] { "resp_time", "dns", "connect", "send_req", "wait_resp", "receive", "match" };
                    break;//正常完成
                case CURLcode.CURLE_COULDNT_RESOLVE_HOST:
                    dataB.sys_code = 1;
                    break;//无法解析主机名
                case CURLcode.CURLE_COULDNT_CONNECT:
                    dataB.sys_code = 2;
                    fields = new string[] { "dns" };
                    break;//无法连接到主机
                // If a connection was made before the timeout, the probe gets code 3 with connect
                // and send timings. If not, it is classed like a failed connect, with code 2 and
                // DNS time only.
                case CURLcode.CURLE_OPERATION_TIMEDOUT:
                    double connectTime = 0;
                    CURLcode timeControl = easy.GetInfo(CURLINFO.CURLINFO_CONNECT_TIME, ref connectTime);
                    if (timeControl == CURLcode.CURLE_OK && connectTime > 0)
                    {
                        dataB.sys_code = 3;
                        fields = new string[] { "dns", "connect", "send_req" };
                    }
                    else
                    {
                        dataB.sys_code = 2;
                        fields = new string[] { "dns" };
                    }
                    break;// 操作超时- 上传时间超过时间选项（CURLOPT_TIMEOUT或CURLOPT_LOW_SPEED_TIME）条件
                case CURLcode.CURLE_GOT_NOTHING:
                    dataB.sys_code = 4;
                    fields = new string[] { "dns", "connect", "send_req" };
                    break;//服务器未返回任何数据
                // This is the abort caused by OnWriteData returning 0 at the size limit, so it
                // gets the full set of timings, just like CURLE_OK.
                case CURLcode.CURLE_WRITE_ERROR:
                    dataB.sys_code = 0;
                    fields = new string[] { "resp_time", "dns", "connect", "send_req", "wait_resp", "receive", "match" };
                    break;//接收数据达到上限后停止  正常 
                case CURLcode.CURLE_TOO_MANY_REDIRECTS:
                    dataB.sys_code = 0;
                    fields = new string[] { "resp_time", "dns", "connect", "send_req", "wait_resp", "receive", "match" };
                    break;//重定向次数超出  正常
                //以下错误数据库没有相应的字段，不做子项测试时间处理
                default:
                    // Every other curl code becomes 99, with DNS time only.
                    dataB.sys_code = 99;
                    fields = new string[] { "dns" };
                    break;// 其他错误
            }

            //curl获取时间
            GetCurlTime(fields, easy, dataB.resp_info);
        }

        #endregion

        #region 响应数据
        //获取响应时间
        private void GetCurlTime(string[] fields, Easy easy, resp_info resp)
        {
            // Stages that are not requested keep 0 here. Later differences still subtract them, so
            // the fields list must include each earlier stage that a later one depends on.
            double StartTransferTime = 0;
            double resp_time = 0;
            double DnsTime = 0;
            double ConnectTime = 0;
            double PreTransferTime = 0;
            double redirect_time = 0;

            #region 响应总时间
            // The total time is read every time because receive needs it, even when resp_time
            // itself is not stored.
            easy.GetInfo(CURLINFO.CURLINFO_TOTAL_TIME, ref resp_time);
            if (resp_time < 0)
            {
                resp_time = 0;
            }
            #endregion

            #region 重定向时间
            easy.GetInfo(CURLINFO.CURLINFO_REDIRECT_TIME, ref redirect_time);
            if (redirect_time < 0)
            {
                redirect_time = 0;
            }
            // Redirect time is stored whatever the field list says.
            resp.redirect_time = ConvertTimeValue(redirect_time);
            #endregion

            #region dns解析时间
            //出现dns判断
            if (Array.IndexOf(fields, "dns") != -1)
            {
                easy.GetInfo(CURLINFO.CURLINFO_NAMELOOKUP_TIME, ref DnsTime);
                if (DnsTime < 0)
                {
                    DnsTime = 0;
                }
                resp.dns = ConvertTimeValue(DnsTime);
            }
            #endregion

            #region connect
            //connect判断
            if (Array.IndexOf(fields, "connect") != -1)
            {
                easy.GetInfo(CURLINFO.CURLINFO_CONNECT_TIME, ref ConnectTime);
                if (ConnectTime < 0)
                {
                    ConnectTime = 0;
                }
                // libcurl times are cumulative from the start, so each stage is a difference. For
                // example, with dns 0.05, connect 0.12, pretransfer 0.20, starttransfer 0.35,
                // total 0.50 and redirect 0, the stages come out at about 50, 70, 80, 150 and 150
                // ms.
                resp.connect = ConvertTimeValue(ConnectTime - DnsTime);
            }
            #endregion

            #region send_req
            //sendreq判断
            if (Array.IndexOf(fields, "send_req") != -1)
            {
                easy.GetInfo(CURLINFO.CURLINFO_PRETRANSFER_TIME, ref PreTransferTime);
                if (PreTransferTime < 0)
                {
                    PreTransferTime = 0;
                }
                resp.send_req = ConvertTimeValue(PreTransferTime - ConnectTime);
            }
            #endregion

            #region 第一个字节开始获取
            //wait_resp判断
            if (Array.IndexOf(fields, "wait_resp") != -1)
            {
                easy.GetInfo(CURLINFO.CURLINFO_STARTTRANSFER_TIME, ref StartTransferTime);
                if (StartTransferTime < 0)
                {
                    StartTransferTime = 0;
                }
                resp.wait_resp = ConvertTimeValue(StartTransferTime - PreTransferTime);
            }
            #endregion

            #region receive
            //receive判断
            //响应数据时间
            if (Array.IndexOf(fields, "receive") != -1)
            {
                // Receive time is total minus redirect time minus the time to the first byte.
                resp.receive = ConvertTimeValue(resp_time - redirect_time - StartTransferTime);
            }
            #endregion

            #region resp_time
            //总响应时间
            if (Array.IndexOf(fields, "resp_time") != -1)
            {
                resp.resp_time = ConvertTimeValue(resp_time);
            }
            #endregion

            #region 结果是否匹配
            if (Array.IndexOf(fields, "match") != -1)
            {
                // Content matching runs only for outcomes treated as successful.
                SetRespResult(resp);
            }

            #endregion

        }

        //秒转换为毫秒，负值按0处理
        private double ConvertTimeValue(double time)
        {
            // Negative differences are clamped to 0 before converting seconds to milliseconds. For
            // example, -0.002 gives 0 and 0.07 gives 70.
            if (time < 0)
            {
                time = 0;
            }
            time *= 1000;
            return time;
        }

        //获取编码
        private void GetEncoding()
        {
            // Decodes the whole buffer, including its zero-filled tail. On .NET Core,
            // Encoding.Default is UTF-8.
            string result = Encoding.Default.GetString(ReceiveData);
            if (string.IsNullOrEmpty(ResultEncoding))
            {
                try
                {
                    // '.' does not cross line breaks, so "<meta" and "charset=" must be on the
                    // same line. The greedy ".*" picks the last charset on that line.
                    Regex reg = new Regex("<meta.*charset=['\"]?([\\w\\-]+)['\"]?", RegexOptions.IgnoreCase);
                    Match match = reg.Match(result.ToLower());
                    if (match.Success)
                    {
                        ResultEncoding = match.Groups[1].Value;
                    }
                }
                catch { }
            }

        }

        //获取头部
        private void GetHeads(resp_info resp)
        {
            string[] heads = null;
            string header = "";
            try
            {
                if (!string.IsNullOrEmpty(ResultEncoding))
                {
                    // An unknown charset name throws, which is swallowed, and the code falls back
                    // to Encoding.Default.
                    header = Encoding.GetEncoding(ResultEncoding).GetString(HeadersData);
                }
            }
            catch { }
            if (string.IsNullOrEmpty(header))
            {
                header = Encoding.Default.GetString(HeadersData);
            }
            try
            {
                // Removes the zero bytes from the unused buffer tail. Splitting on the blank line
                // then gives one entry per header block, for example one per response in a
                // redirect chain.
                header = header.Replace("\0", "");
                heads = header.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in heads)
                {
                    resp.header.Add(item);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(this, "get header failed:" + e.Message);
            }

            string[] ips = null;
            try
            {
                // Each line that OnDebug added becomes one resp_ip entry, in the order the
                // addresses were tried.
                ips = this.sIps.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);                
                foreach (var item in ips)
                {
                    resp.resp_ip.Add(item);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(this, "get ips failed:" + e.Message);
            }
        }

        //获取是否匹配
        private void SetRespResult(resp_info resp)
        {
            // An empty correct_str counts as matched and an empty error_str as not matched, so a
            // task with neither string always gets result 0.
            bool corrMatch = true;
            bool errMatch = false;
            string result = "";
            try
            {
                if (!string.IsNullOrEmpty(ResultEncoding))
                {
                    // The body is decoded with the meta charset when it is valid, otherwise with
                    // Encoding.Default. Because ReceiveData also holds headers, header text is
                    // searched too.
                    result = Encoding.GetEncoding(ResultEncoding).GetString(ReceiveData);
                }
            }
            catch { }
            if (string.IsNullOrEmpty(result))
            {
                result = Encoding.Default.GetString(ReceiveData);
            }

            result = result.Replace("\0", "");

            if (!string.IsNullOrEmpty(TaskInfo.correct_str))
            {
                corrMatch = result.Contains(TaskInfo.correct_str);
            }
            
            if (!string.IsNullOrEmpty(TaskInfo.error_str))
            {
                errMatch = result.Contains(TaskInfo.error_str);
            }
            if (corrMatch == true && errMatch == false)
            {
                resp.resp_result = 0; //正确匹配
                return;
            }
            // Only two combinations remain after this check: both strings matched, or only the
            // error string matched. The branches below handle each one.
            if (corrMatch == false && errMatch == false)
            {
                resp.resp_result = 1; //正确串未匹配
                return;
            }
            else if (corrMatch == true)
            {
                if (errMatch == true)
                {
                    resp.resp_result = 2; //正确串与错误串均匹配
                    return;
                }
            }
            else if (corrMatch == false)
            {
                if (errMatch == true)
                {
                    resp.resp_result = 3; //仅错误串匹配
                    return;
                }
            }
        }

        #endregion

        #region libcurl 回调
        //头
        private int OnHeaderData(byte[] buf, int size, int nmemb, object extraData)
        {
            // The byte count comes from buf.Length, while the return value is size * nmemb. A
            // return value different from what libcurl passed would make it abort.
            int length = buf.Length;
            if (ReceiveHeaderSize + length > HeadersData.Length)
            {
                // The buffer grows to what is needed plus SURPLUS_SIZE spare. For example, 65000
                // bytes stored plus a 1000-byte chunk resizes it to 131536.
                System.Array.Resize(ref HeadersData, ReceiveHeaderSize + length + SURPLUS_SIZE);
            }
            System.Array.Copy(buf, 0, HeadersData, ReceiveHeaderSize, length);
            ReceiveHeaderSize += length;
            return size * nmemb;
        }

        //数据体
        private int OnWriteData(byte[] buf, int size, int nmemb, object extraData)
        {
            int length = buf.Length;
            // There is no growth here; room past MaxReceiveSize comes only from the SURPLUS_SIZE
            // allocated in Exec.
            System.Array.Copy(buf, 0, ReceiveData, ReceiveSize, length);
            ReceiveSize += length;

            if (ReceiveSize >= MaxReceiveSize)
            {
                // Returning 0 makes libcurl stop with CURLE_WRITE_ERROR, which ParseCurlResult
                // treats as a normal finish.
                return 0;
            }
            return size * nmemb;
        }

        public void OnDebug(CURLINFOTYPE infoType, string msg, object extraData)
        {

            // Every debug message is appended whatever its infoType, so DebugStr grows until the
            // pattern matches.
            DebugStr += msg;

            // The unescaped "..." matches any three characters, so the capture takes the text
            // after "Trying " up to three characters before the end of the line. For a line like
            // "Trying addr:port...", that is "addr:port".
            Regex rx = new Regex(@"Trying (.*)...", RegexOptions.IgnoreCase);
            Match match = rx.Match(DebugStr);
            if (match.Success)
            {
                try
                {
                    sIps = sIps + match.Groups[1].Value + Environment.NewLine;
                    // Clearing DebugStr stops the same "Trying" line from being matched and added
                    // again on the next message.
                    DebugStr = "";
                }
                catch
                {

                }
            }
        }
        #endregion

        #region Private


        /// <summary>
        /// Times a lookup of the host of TaskInfo.url. DateTime ticks are 100 ns each, so dividing
        /// by 10000 gives milliseconds. For example, 523400 ticks gives 52.34. Lookup exceptions
        /// are not caught here.
        /// </summary>
        private double GetDnsTime(string url)
        {
            double DnsTime;
            DateTime BeforDT = System.DateTime.Now;
            DnsTime = BeforDT.Ticks;
            System.Net.Dns.GetHostEntry(new Uri(TaskInfo.url).Host);
            DnsTime = System.DateTime.Now.Ticks - DnsTime;
            DnsTime = System.Math.Round(DnsTime / 10000d, 2);
            return DnsTime;
        }

        private string ChangeDomain2Ip(string ip, ref string host)
        {
            string urlReal = TaskInfo.url;
            Uri url = new Uri(TaskInfo.url);
            // Only the first occurrence of the host, searched from just after "://", is replaced,
            // so the port, path and any later copies of the name stay. The match ignores case
            // because Uri.Host may differ in case from the text.
            urlReal = new Regex(Regex.Escape(url.Host), RegexOptions.IgnoreCase).Replace(urlReal, ip, 1, urlReal.IndexOf("://") + 3);
            host = url.Host;
            return urlReal;
        }

        private string GetIp4Url(string url)
        {
            string host = "";

            try
            {
                // Resolves the host of TaskInfo.url and returns the first address as text. It
                // returns "" after logging when the lookup fails.
                System.Net.IPHostEntry dns = System.Net.Dns.GetHostEntry(new Uri(TaskInfo.url).Host);
                host = dns.AddressList[0].ToString();

            }
            catch (Exception ex)
            {
                Logger.LogError(this, ex.Message, ex);
            }

            return host;

        }

    
        #endregion
    }
}
