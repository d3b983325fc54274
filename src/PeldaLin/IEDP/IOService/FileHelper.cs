using System.IO;

namespace PeldaLin.IEDP.IOService
{
    /// <summary>
    /// 文件操作
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// 文件是否存在
        /// </summary>
        /// <param name="fileName">文件路径</param>
        /// <returns></returns>
        public static bool IsFileExist(string fileName)
        {
            return File.Exists(fileName);
        }
    }
}
