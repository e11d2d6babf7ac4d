/*
 * xUnit tests that run SpeederCurl end to end against a loopback HTTP server, TestServer, and
 * check sys_code, resp_result, headers, sizes and the raw requests the server received. Each test
 * starts its own server on a free port. Http builds raw responses with an exact Content-Length so
 * the client knows where the body ends. GlobalVars is static, so a Did set in one test stays
 * visible to the others.
 */
using Speeder.Core;
using Speeder.Core.Business.Global;
using Speeder.Entitys;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Speeder.Tests
{
    public class SpeederCurlTests
    {
        /// <summary>
        /// Uses a throwaway SubmitRequest, so any id written into it is discarded.
        /// </summary>
        private static data_b Exec(TaskInfo task)
        {
            return new SpeederCurl(task).Exec(new SubmitRequest());
        }

        private static byte[] Http(string status, string body, string headers = "")
        {
            return Http(status, Encoding.ASCII.GetBytes(body), headers);
        }

        private static byte[] Http(string status, byte[] body, string headers = "")
        {
            // Extra headers must each end in "\r\n". For example, Http("200 OK", "done") gives
            // "HTTP/1.1 200 OK\r\nContent-Length: 4\r\n\r\ndone".
            return Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\n" + headers + "\r\n").Concat(body).ToArray();
        }

        [Fact]
        public void GetFindsCorrectString()
        {
            using TestServer server = new TestServer(request => Http("200 OK", "<html>hello world</html>"));
            // Set before Exec so that the id checked at the end of the test is the one copied into
            // sr.data.did.
            GlobalVars.m_sys_config.Did = "probe-1";
            SubmitRequest sr = new SubmitRequest();

            data_b result = new SpeederCurl(new TaskInfo { url = server.Url, correct_str = "hello" }).Exec(sr);

            Assert.Equal(0, result.sys_code);
            Assert.Equal(0, result.resp_info.resp_result);
            // With no redirect, exactly one header block is expected, and it begins with the
            // status line.
            Assert.StartsWith("HTTP/1.1 200 OK", Assert.Single(result.resp_info.header));
            Assert.Contains(result.resp_info.resp_ip, ip => ip.Contains("127.0.0.1"));
            Assert.True(result.resp_info.down_size > 0);
            Assert.True(result.resp_info.resp_time > 0);
            Assert.Equal("probe-1", sr.data.did);
        }

        [Theory]
        [InlineData("missing", null, 1)]
        [InlineData("hello", "world", 2)]
        [InlineData("missing", "world", 3)]
        public void RespResultTellsWhichStringsMatched(string correct, string error, int expected)
        {
            using TestServer server = new TestServer(request => Http("200 OK", "hello world"));

            // The case where both strings are fine (0) is covered by GetFindsCorrectString.
            data_b result = Exec(new TaskInfo { url = server.Url, correct_str = correct, error_str = error });

            Assert.Equal(expected, result.resp_info.resp_result);
        }

        [Fact]
        public void SysCodeTellsWhyTheFetchFailed()
        {
            // The .invalid top-level domain is reserved and does not resolve, which gives 1.
            Assert.Equal(1, Exec(new TaskInfo { url = "http://nohost.invalid/" }).sys_code);

            string closed;
            // Disposing stops the listener, so by the time of the request nothing listens on that
            // port and the connection is refused, which gives 2.
            using (TestServer server = new TestServer(null))
            {
                closed = server.Url;
            }
            Assert.Equal(2, Exec(new TaskInfo { url = closed }).sys_code);

            // With respond null the listener is started but never accepts, so no reply comes and
            // the one-second time_out gives 3.
            using (TestServer silent = new TestServer(null))
            {
                Assert.Equal(3, Exec(new TaskInfo { url = silent.Url, time_out = 1 }).sys_code);
            }

            // The server reads the request, writes zero bytes and closes the connection, which
            // gives 4.
            using (TestServer empty = new TestServer(request => new byte[0]))
            {
                Assert.Equal(4, Exec(new TaskInfo { url = empty.Url }).sys_code);
            }
        }

        [Fact]
        public void PinnedIpSendsTheUrlsHost()
        {
            using TestServer server = new TestServer(request => Http("200 OK", "pinned"));

            // probe.test is not resolved by DNS here; the pinned ip sends the request to the local
            // server. The test expects a Host header with no port.
            data_b result = Exec(new TaskInfo { url = "http://probe.test:" + server.Port + "/", ip = "127.0.0.1" });

            Assert.Equal(0, result.sys_code);
            Assert.Contains("\r\nHost: probe.test\r\n", server.Requests.Single());
        }

        [Fact]
        public void PostSendsFieldsAndHeadAsksHeadersOnly()
        {
            using TestServer server = new TestServer(request => Http("200 OK", "done"));

            Assert.Equal(0, Exec(new TaskInfo { url = server.Url, qtype = 1, post_field = "a=1&b=2" }).sys_code);
            Assert.Equal(0, Exec(new TaskInfo { url = server.Url, qtype = 2 }).sys_code);

            // Requests are recorded in arrival order, so the POST is at index 0 and the HEAD at
            // index 1. The POST body follows the blank line.
            Assert.StartsWith("POST / ", server.Requests[0]);
            Assert.EndsWith("\r\n\r\na=1&b=2", server.Requests[0]);
            Assert.StartsWith("HEAD / ", server.Requests[1]);
        }

        [Fact]
        public void RedirectIsFollowedOnlyWhenAllowed()
        {
            using TestServer server = new TestServer(request => request.StartsWith("GET /moved ")
                ? Http("301 Moved Permanently", "", "Location: /\r\n")
                : Http("200 OK", "landed"));

            // With redirect 3, the 301 is followed to "/" where "landed" matches, giving 0. With
            // redirect 0, the 301's empty body lacks "landed", giving 1.
            data_b followed = Exec(new TaskInfo { url = server.Url + "moved", redirect = 3, correct_str = "landed" });
            data_b stopped = Exec(new TaskInfo { url = server.Url + "moved", redirect = 0, correct_str = "landed" });

            Assert.Equal(0, followed.resp_info.resp_result);
            Assert.Equal(2, followed.resp_info.header.Count);
            Assert.StartsWith("HTTP/1.1 301", followed.resp_info.header[0]);
            Assert.Equal(1, stopped.resp_info.resp_result);
            Assert.StartsWith("HTTP/1.1 301", Assert.Single(stopped.resp_info.header));
        }

        [Fact]
        public void DeclaredCharsetDecodesThePage()
        {
            //"成功" in gb2312
            byte[] page = Encoding.ASCII.GetBytes("<html><head><meta charset=\"gb2312\"></head><body>")
                .Concat(new byte[] { 0xB3, 0xC9, 0xB9, 0xA6 }).Concat(Encoding.ASCII.GetBytes("</body></html>")).ToArray();
            using TestServer server = new TestServer(request => Http("200 OK", page));

            // The match depends on the body being decoded with the charset declared in the meta
            // tag before the search.
            data_b result = Exec(new TaskInfo { url = server.Url, correct_str = "成功" });

            Assert.Equal(0, result.resp_info.resp_result);
        }

        [Fact]
        public void RespSizeCapsWhatIsReceived()
        {
            string body = new string('x', 500000);
            using TestServer server = new TestServer(request => Http("200 OK", body));

            // down_size must reach 1000 but stay under 500000, so receiving stops early without
            // being exact.
            data_b result = Exec(new TaskInfo { url = server.Url, resp_size = 1000 });

            Assert.Equal(0, result.sys_code);
            Assert.InRange(result.resp_info.down_size, 1000, body.Length - 1);
        }
    }

    //测试用 HTTP 服务：监听 127.0.0.1，记下每个请求并按 respond 应答；respond 为 null 时只监听不接受
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Appended by the background Serve loop, one entry per connection.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public TestServer(Func<string, byte[]> respond)
        {
            listener.Start();
            if (respond != null)
            {
                // Not awaited; the loop runs until Dispose stops the listener and the pending
                // accept ends in an exception.
                Task.Run(() => Serve(respond));
            }
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public string Url => "http://127.0.0.1:" + Port + "/";

        private async Task Serve(Func<string, byte[]> respond)
        {
            while (true)
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                NetworkStream stream = client.GetStream();
                string request = "";
                byte[] buf = new byte[65536];
                Match length;
                // Reads until the blank line after the headers and, if a Content-Length header is
                // present, until that many body bytes follow. For example, with Content-Length 7
                // and "\r\n\r\n" at index i, the loop needs at least i+4+7 characters. Latin1 maps
                // each byte to one char, so the length counts bytes. The regex is case-sensitive.
                do
                {
                    request += Encoding.Latin1.GetString(buf, 0, await stream.ReadAsync(buf));
                    length = Regex.Match(request, "Content-Length: (\\d+)\r\n");
                }
                while (request.IndexOf("\r\n\r\n") < 0 || request.Length < request.IndexOf("\r\n\r\n") + 4 + (length.Success ? int.Parse(length.Groups[1].Value) : 0));
                Requests.Add(request);
                // One response per connection; leaving the using block closes the client
                // afterwards.
                await stream.WriteAsync(respond(request));
            }
        }

        public void Dispose()
        {
            // Stopping the listener closes the port and ends the Serve loop.
            listener.Stop();
        }
    }
}
