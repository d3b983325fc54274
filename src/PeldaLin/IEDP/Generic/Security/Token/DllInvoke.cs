/*
 * Loads a native DLL by path with kernel32's LoadLibrary, turns named exports into delegates of a
 * caller-chosen type through GetProcAddress, and unloads the DLL with FreeLibrary on Dispose. The
 * one module handle lives from constructor to Dispose, so delegates from Invoke must not be called
 * afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace PeldaLin.IEDP.Generic.Security.Token
{
    /// <summary>
    /// 动态加载DLL并调用其导出函数（kernel32）
    /// </summary>
    public class DllInvoke : IDisposable
    {
        [DllImport("kernel32")]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32")]
        private static extern IntPtr GetProcAddress(IntPtr lib, string funcName);

        [DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr lib);

        private IntPtr hLib;

        /// <summary>
        /// 加载DLL
        /// </summary>
        /// <param name="dllPath">DLL路径</param>
        public DllInvoke(string dllPath)
        {
            hLib = LoadLibrary(dllPath);
        }

        /// <summary>
        /// 取得导出函数，转换为指定类型的委托
        /// </summary>
        /// <param name="apiName">函数名</param>
        /// <param name="t">委托类型</param>
        /// <returns></returns>
        public Delegate Invoke(string apiName, Type t)
        {
            IntPtr api = GetProcAddress(hLib, apiName);
            // t must be a delegate type matching the export's parameters and calling convention;
            // the marshaller cannot check this.
            return Marshal.GetDelegateForFunctionPointer(api, t);
        }

        /// <summary>
        /// 释放DLL
        /// </summary>
        public void Dispose()
        {
            FreeLibrary(hLib);
        }
    }
}
