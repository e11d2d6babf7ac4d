// Stand-in binding: a small P/Invoke layer over the system libcurl (Debian's libcurl4,
// libcurl.so.4), holding only the members that src/ calls. It is not the original binding.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Speeder.LibCurlNet
{
    public enum CURLoption
    {
        CURLOPT_TIMEOUT = 13,
        CURLOPT_VERBOSE = 41,
        CURLOPT_HEADER = 42,
        CURLOPT_NOBODY = 44,
        CURLOPT_POST = 47,
        CURLOPT_FOLLOWLOCATION = 52,
        CURLOPT_AUTOREFERER = 58,
        CURLOPT_SSL_VERIFYPEER = 64,
        CURLOPT_MAXREDIRS = 68,
        CURLOPT_FRESH_CONNECT = 74,
        CURLOPT_FORBID_REUSE = 75,
        CURLOPT_CONNECTTIMEOUT = 78,
        CURLOPT_HTTPGET = 80,
        CURLOPT_SSL_VERIFYHOST = 81,
        CURLOPT_PROTOCOLS = 181,
        CURLOPT_REDIR_PROTOCOLS = 182,
        CURLOPT_URL = 10002,
        CURLOPT_RANGE = 10007,
        CURLOPT_POSTFIELDS = 10015,
        CURLOPT_USERAGENT = 10018,
        CURLOPT_COOKIE = 10022,
        CURLOPT_HTTPHEADER = 10023,
        CURLOPT_ACCEPT_ENCODING = 10102,
        CURLOPT_WRITEFUNCTION = 20011,
        CURLOPT_HEADERFUNCTION = 20079,
        CURLOPT_DEBUGFUNCTION = 20094,
    }

    public enum CURLcode
    {
        CURLE_OK = 0,
        CURLE_COULDNT_RESOLVE_HOST = 6,
        CURLE_COULDNT_CONNECT = 7,
        CURLE_WRITE_ERROR = 23,
        CURLE_OPERATION_TIMEDOUT = 28,
        CURLE_BAD_FUNCTION_ARGUMENT = 43,
        CURLE_TOO_MANY_REDIRECTS = 47,
        CURLE_GOT_NOTHING = 52,
    }

    public enum CURLINFO
    {
        CURLINFO_TOTAL_TIME = 0x300000 + 3,
        CURLINFO_NAMELOOKUP_TIME = 0x300000 + 4,
        CURLINFO_CONNECT_TIME = 0x300000 + 5,
        CURLINFO_PRETRANSFER_TIME = 0x300000 + 6,
        CURLINFO_STARTTRANSFER_TIME = 0x300000 + 17,
        CURLINFO_REDIRECT_TIME = 0x300000 + 19,
    }

    //调试信息类型，取值同 curl.h 的 curl_infotype
    public enum CURLINFOTYPE
    {
    }

    internal static class Native
    {
        private const string LIB = "libcurl.so.4";

        [DllImport(LIB)] public static extern IntPtr curl_easy_init();
        [DllImport(LIB)] public static extern CURLcode curl_easy_setopt(IntPtr handle, CURLoption option, long value);
        [DllImport(LIB)] public static extern CURLcode curl_easy_setopt(IntPtr handle, CURLoption option, IntPtr value);
        [DllImport(LIB)] public static extern CURLcode curl_easy_setopt(IntPtr handle, CURLoption option, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
        [DllImport(LIB)] public static extern CURLcode curl_easy_perform(IntPtr handle);
        [DllImport(LIB)] public static extern CURLcode curl_easy_getinfo(IntPtr handle, CURLINFO info, ref double value);
        [DllImport(LIB)] public static extern void curl_easy_cleanup(IntPtr handle);
        [DllImport(LIB)] public static extern IntPtr curl_slist_append(IntPtr list, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
        [DllImport(LIB)] public static extern IntPtr curl_version_info(int age);
    }

    public static class Curl
    {
        //curl_version_info_data.version_num，位于 age 与 version 指针之后
        public static int VersionNum => Marshal.ReadInt32(Native.curl_version_info(0), 2 * IntPtr.Size);
    }

    public class Slist
    {
        internal IntPtr Handle;

        public void Append(string value)
        {
            Handle = Native.curl_slist_append(Handle, value);
        }
    }

    public class Easy
    {
        public delegate int WriteFunction(byte[] buf, int size, int nmemb, object extraData);
        public delegate int HeaderFunction(byte[] buf, int size, int nmemb, object extraData);
        public delegate void DebugFunction(CURLINFOTYPE infoType, string msg, object extraData);

        private delegate UIntPtr NativeDataFunction(IntPtr ptr, UIntPtr size, UIntPtr nmemb, IntPtr userdata);
        private delegate int NativeDebugFunction(IntPtr handle, CURLINFOTYPE type, IntPtr data, UIntPtr size, IntPtr userptr);

        private IntPtr handle = Native.curl_easy_init();
        private IntPtr postFields;                                   //libcurl 不复制 POSTFIELDS
        private readonly List<Delegate> callbacks = new List<Delegate>(); //回调须存活至 Cleanup

        public CURLcode SetOpt(CURLoption option, string value)
        {
            if (option != CURLoption.CURLOPT_POSTFIELDS)
            {
                return Native.curl_easy_setopt(handle, option, value);
            }
            Marshal.FreeCoTaskMem(postFields);
            postFields = Marshal.StringToCoTaskMemUTF8(value);
            return Native.curl_easy_setopt(handle, option, postFields);
        }

        public CURLcode SetOpt(CURLoption option, bool value)
        {
            return SetOpt(option, value ? 1 : 0);
        }

        public CURLcode SetOpt(CURLoption option, int value)
        {
            //10000 起的选项取指针，数值会被当作地址
            if ((int)option >= 10000)
            {
                return CURLcode.CURLE_BAD_FUNCTION_ARGUMENT;
            }
            return Native.curl_easy_setopt(handle, option, (long)value);
        }

        public CURLcode SetOpt(CURLoption option, Slist value)
        {
            return Native.curl_easy_setopt(handle, option, value.Handle);
        }

        public CURLcode SetOpt(CURLoption option, WriteFunction value)
        {
            return SetData(option, value.Invoke);
        }

        public CURLcode SetOpt(CURLoption option, HeaderFunction value)
        {
            return SetData(option, value.Invoke);
        }

        public CURLcode SetOpt(CURLoption option, DebugFunction value)
        {
            NativeDebugFunction fn = (h, type, data, size, userptr) =>
            {
                value(type, Marshal.PtrToStringUTF8(data, (int)size), null);
                return 0;
            };
            return SetFunction(option, fn);
        }

        public CURLcode Perform()
        {
            return Native.curl_easy_perform(handle);
        }

        public CURLcode GetInfo(CURLINFO info, ref double value)
        {
            return Native.curl_easy_getinfo(handle, info, ref value);
        }

        public void Cleanup()
        {
            Native.curl_easy_cleanup(handle);
            handle = IntPtr.Zero;
            Marshal.FreeCoTaskMem(postFields);
            postFields = IntPtr.Zero;
            callbacks.Clear();
        }

        //buf 正好为 size*nmemb 字节
        private CURLcode SetData(CURLoption option, Func<byte[], int, int, object, int> value)
        {
            NativeDataFunction fn = (ptr, size, nmemb, userdata) =>
            {
                byte[] buf = new byte[(int)size * (int)nmemb];
                Marshal.Copy(ptr, buf, 0, buf.Length);
                return (UIntPtr)value(buf, (int)size, (int)nmemb, null);
            };
            return SetFunction(option, fn);
        }

        private CURLcode SetFunction(CURLoption option, Delegate fn)
        {
            callbacks.Add(fn);
            return Native.curl_easy_setopt(handle, option, Marshal.GetFunctionPointerForDelegate(fn));
        }
    }
}
