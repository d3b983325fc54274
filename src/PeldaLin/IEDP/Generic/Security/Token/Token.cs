/*
 * Holds a key-data string in Token, and in TokenLoader calls functions exported from a native
 * token library whose file path is kept in a static field. Each connect, import and export method
 * loads the library through DllInvoke, fetches one export as a StdCall delegate with ANSI strings,
 * calls it, disposes the loader and returns the native status code unchanged. Because the path is
 * static, constructing a TokenLoader with another existing file redirects every later call in the
 * process. The static methods also work without any instance, using the default path.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PeldaLin.IEDP.IOService;
using PeldaLin.IEDP.MsgService;

namespace PeldaLin.IEDP.Generic.Security.Token
{
    public class Token
    {
        private string _keydata = "";

        public Token()
        {

        }

        public string KeyData
        {
            get
            {
                return _keydata;
            }
            set
            {
                _keydata = value;
            }
        }
    }

    public class TokenLoader
    { 
        const int STD_OUTPUT_HANDLE = -11;
        /// <summary>
        /// Defaults to TokenService.dll in Application.StartupPath; being static, a path set by any
        /// constructor applies to every later static call.
        /// </summary>
        private static string dllfile = Application.StartupPath + "\\TokenService.dll";
        /// <summary>
        ///  获取标准设备句柄（kernel32.dll）
        /// </summary>
        /// <param name="nStdHandle"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetStdHandle(int nStdHandle); 

        #region 构造函数
        /// <summary>
        /// Chains to the path constructor with the current static path, which re-checks that the
        /// file exists and shows the message dialog if it does not.
        /// </summary>
        public TokenLoader()
            : this(TokenLoader.dllfile)
        {
        }

        public TokenLoader(string dllFile)
        {
            // Only an existing file replaces the static path; when the file is missing the dialog
            // is shown and the previous path stays in use.
            if (FileHelper.IsFileExist(dllFile))
            {
                TokenLoader.dllfile = dllFile;
            }
            else
            {
                MessageDialog.Show(1010601);
            }
        }
        #endregion

        #region ====Dll调用示例====
        /// <summary>
        /// 读kernel.dll实例
        /// </summary>
        /// <param name="args"></param> 
        static void FullScreenExample(string[] args)
        {
            DllInvoke dll = new DllInvoke("kernel32.dll");
            int mode;
            IntPtr pHandle;
            // -11 is the Win32 STD_OUTPUT_HANDLE value, giving the console's standard output
            // handle.
            pHandle = GetStdHandle(STD_OUTPUT_HANDLE);
            SetConsoleDisplayMode fn = (SetConsoleDisplayMode)dll.Invoke("SetConsoleDisplayMode", typeof(SetConsoleDisplayMode));
            // Mode 1 requests full-screen display; the previous display mode comes back through
            // mode and the bool result is ignored.
            fn(pHandle, 1, out mode);
            Console.WriteLine("********************Full Screen Mode********************");
            // Waits for Enter so the console stays in full-screen mode until the user responds.
            Console.ReadLine();
        }



        /// <summary>
        /// 调用dll实例
        /// </summary>
        /// <returns></returns>
        public static int SumNum(int a, int b)
        {
            // Creates a loader for this one native call and disposes it before returning the sum.
            DllInvoke dll = new DllInvoke(TokenLoader.dllfile);
            GetSum fn = (GetSum)dll.Invoke("GetSum", typeof(GetSum));
            int s = fn(a, b);
            dll.Dispose();	//释放对象
            return s;
        } 
        #endregion

        /// <summary>
        /// Token连接方法
        /// </summary>
        /// <returns></returns>
        public static uint IsTokenConn()
        {
            DllInvoke dll = new DllInvoke(TokenLoader.dllfile);
            TokenConn fn = (TokenConn)dll.Invoke("TokenConn", 
                typeof(TokenConn));
            // The status code is returned as the native function gave it; this method does not
            // interpret it.
            uint status = fn();
            dll.Dispose();	//释放对象

            return status;
        }

        /// <summary>
        /// 数据对象导入
        /// </summary>
        /// <param name="appName">应用名称</param>
        /// <param name="labelName">文件标签</param>
        /// <param name="data">文件数据</param>
        /// <param name="isPirvate">是否私钥 1</param>
        /// <param name="pin">私钥标识码</param>
        /// <returns></returns>
        public static uint ImportData(string appName
            , string labelName
            , string data
            , int isPirvate
            , string pin)
        {
            DllInvoke dll = new DllInvoke(TokenLoader.dllfile);
            DataImports fn = (DataImports)dll.Invoke("DataImports",
                typeof(DataImports));
            // isPirvate and pin are passed through unchanged; strings are marshalled as ANSI per
            // the DataImports delegate.
            uint status = fn(appName, labelName, data, isPirvate, pin);
            dll.Dispose();	//释放对象

            return status;
        }

        /// <summary>
        /// 证书对象导入
        /// </summary>
        /// <param name="appName">应用名称</param>
        /// <param name="labelName">文件标签</param>
        /// <param name="data">文件数据</param>
        /// <param name="isPirvate">是否私钥 1</param>
        /// <param name="pin">私钥标识码</param>
        /// <returns></returns>
        public static uint ImportCert(string appName
            , string labelName
            , string data
            , int isPirvate
            , string pin)
        {
            DllInvoke dll = new DllInvoke(TokenLoader.dllfile);
            CertImports fn = (CertImports)dll.Invoke("CertImports",
                typeof(CertImports));
            // Same flow as ImportData but bound to the CertImports export.
            uint status = fn(appName, labelName, data, isPirvate, pin);
            dll.Dispose();	//释放对象

            return status;
        }


        /// <summary>
        /// 数据对象导出
        /// </summary>
        /// <param name="appName">应用名称</param>
        /// <param name="labelName">文件标签</param>
        /// <param name="data">文件数据</param>
        /// <param name="isPirvate">是否私钥 1</param>
        /// <param name="pin">私钥标识码</param>
        /// <returns></returns>
        public static uint ExportData(string appName
            , string labelName
            , ref string data
            , int isPirvate
            , string pin)
        {
            DllInvoke dll = new DllInvoke(TokenLoader.dllfile);
            DataExports fn = (DataExports)dll.Invoke("DataExports",
                typeof(DataExports));
            // data is passed by ref, so the string the native function writes back replaces the
            // caller's variable.
            uint status = fn(appName, labelName, ref data, isPirvate, pin);
            dll.Dispose();	//释放对象

            return status;
        }


        /// <summary>
        /// 证书对象导出
        /// </summary>
        /// <param name="appName">应用名称</param>
        /// <param name="labelName">文件标签</param>
        /// <param name="data">文件数据</param>
        /// <param name="isPirvate">是否私钥 1</param>
        /// <param name="pin">私钥标识码</param>
        /// <returns></returns>
        public static uint ExportCert(string appName
            , string labelName
            , ref string data
            , int isPirvate
            , string pin)
        {
            DllInvoke dll = new DllInvoke(TokenLoader.dllfile);
            CertExports fn = (CertExports)dll.Invoke("CertExports",
                typeof(CertExports));
            // Same as ExportData but bound to the CertExports export; the caller reads the result
            // from data after the call.
            uint status = fn(appName, labelName, ref data, isPirvate, pin);
            dll.Dispose();	//释放对象

            return status;
        }

        #region 非托管方法映射

        /// <summary>
        /// Must match the native DataExports export exactly, StdCall with ANSI strings and the ref
        /// string marshalled both in and out; a mismatch corrupts the stack or the strings at call
        /// time.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate uint DataExports(string appName,
            string labelName,
            ref string data,
            int isPirvate,
            string pin);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate uint CertExports(string appName,
            string labelName,
            ref string data,
            int isPirvate,
            string pin);

        /// <summary>
        /// The import delegates take data by value, so nothing is copied back after the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate uint DataImports(string appName,
            string labelName,
            string data,
            int isPirvate,
            string pin);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate uint CertImports(string appName,
            string labelName,
            string data,
            int isPirvate,
            string pin);

        /// <summary>
        /// SetConsoleDisplayMode and GetSum carry no UnmanagedFunctionPointer attribute, so they
        /// use the platform's default calling convention for delegates.
        /// </summary>
        private delegate bool SetConsoleDisplayMode(IntPtr hOut,int dwNewMode,out int lpdwOldMode);
        private delegate int GetSum(int a,int b);

        /// <summary>
        /// Takes no arguments and returns a status code that IsTokenConn passes back unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate uint TokenConn(); 
        #endregion
    }

}
