namespace PeldaLin.IEDP.Types
{
    /// <summary>
    /// 证书类型
    /// </summary>
    public enum CredType
    {
        /// <summary>
        /// 企业证书
        /// </summary>
        Enterprise,
        /// <summary>
        /// 个人证书
        /// </summary>
        Personal
    }
}
