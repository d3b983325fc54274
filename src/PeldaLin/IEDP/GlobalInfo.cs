namespace PeldaLin.IEDP
{
    /// <summary>
    /// 宿主程序加载的全局信息
    /// </summary>
    public static class GlobalInfo
    {
        /// <summary>
        /// 当前企业信息，由宿主程序加载企业时设置
        /// </summary>
        public static class EnterpriseInfo
        {
            /// <summary>
            /// 纳税人识别号
            /// </summary>
            public static string NSRSBH { get; set; }
        }
    }
}
