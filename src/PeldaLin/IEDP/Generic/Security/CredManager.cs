/*
 * Finds certificates through the Lnca library by matching them against an identifier, which
 * defaults to GlobalInfo.EnterpriseInfo.NSRSBH. It reports whether a matching certificate is
 * present, returns it or its validity dates, and classifies how close it is to expiry. The
 * presence checks and the certificate lookup make two passes. The first pass sets LnEngine.caType
 * to LN_CA and compares GetEnterpriseLocalTaxID. The second sets PWD and takes the id out of the
 * certificate CN. LnEngine.caType is static shared state that must be set before each LnEngine is
 * created, and it stays at whatever the last pass set. The IsValid methods add a TokenPrompt retry
 * dialog and message boxes driven by GetCertStatus.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Lnca.Cryptography;
using PeldaLin.IEDP.Generic.Security.Token;
using System.Windows.Forms;

namespace PeldaLin.IEDP.Generic.Security
{
    public static class CredManager
    {
        public struct CertLife
        {
            public DateTime NotBefore;
            public DateTime NotAfter;
        }

        /// <summary>
        /// GetCertStatus only ever returns Normal, Waring or Expired; None and Cancel are not
        /// produced by any code in this class.
        /// </summary>
        public enum CertState
        {
            None,
            Cancel,
            Normal,
            Waring,
            Expired
        }

        /// <summary>
        /// 读取灵安证书
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static X509Certificate GetLnCertficate(String id)
        {
            LnEngine engine;
            LnCertificateCollection result;

            String dzswjId = String.Empty;

            // Enterprise pass. Find with FindByTimeValid and DateTime.Now keeps only certificates
            // whose validity period covers the current moment. Any exception here is swallowed so
            // that the personal pass still runs.
            try
            {
                //企业证书
                LnEngine.caType = CAType.LN_CA;

                engine = new LnEngine();
                LnCertificateCollection certs = new LnCertificateCollection(engine);
                certs.InitCert();
                result = certs.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                foreach (LnCertificate item in result)
                {
                    dzswjId = item.GetEnterpriseLocalTaxID();
                    if (dzswjId == id)
                    {
                        // The LnCertificate itself is returned, typed as X509Certificate; callers
                        // such as IsValidKeyConnected cast it back with as.
                        return item;
                    }
                }

            }
            catch (Exception ex)
            {
            }

            // Personal pass, reached when the enterprise pass found no match or threw.
            try
            {
                //个人证书
                LnEngine.caType = CAType.PWD;

                engine = new LnEngine();
                LnCertificateCollection certs = new LnCertificateCollection(engine);
                certs.InitCert();
                result = certs.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

                dzswjId = string.Empty;

                foreach (LnCertificate item in result)
                {
                    try
                    {
                        // The id is the second '|' field after the first '@' in the CN. For
                        // example, "name@a|123|b" splits on '@' to ["name","a|123|b"], then on '|'
                        // to ["a","123","b"], giving "123". A CN without '@' or with too few '|'
                        // throws an index error. That error is caught, and dzswjId then keeps the
                        // value from the previous certificate.
                        string dn = item.GetDnCN();
                        string[] temp = dn.Split('@');
                        dzswjId = temp[1].Split('|')[1];
                    }
                    catch (Exception ex)
                    {
                    }

                    if (dzswjId == id)
                    {
                        return item;
                    }
                }

            }
            catch (Exception ex)
            {
            }

            // Null means neither pass matched, or both passes threw.
            return null;
        }

        /// <summary>
        /// 读取证书
        /// </summary>
        /// <param name="id">标识号</param>
        /// <param name="caType">类型(LN/PWD)</param>
        /// <returns></returns>
        public static X509Certificate GetCertficate(String id, out CAType caType)
        {
            // caType is set before any lookup because out parameters must be assigned on every
            // path; it stays LN_CA when null is returned.
            caType = CAType.LN_CA;

            LnEngine engine;

            String dzswjId = String.Empty;

            try
            {
                //企业证书
                LnEngine.caType = CAType.LN_CA;

                engine = new LnEngine();
                LnCertificateCollection certs = new LnCertificateCollection(engine);
                certs.InitCert();
                // Unlike GetLnCertficate, this iterates every certificate with no time filter. An
                // expired certificate can therefore still be returned, which lets
                // IsValidKeyConnected report it as expired.
                foreach (LnCertificate item in certs)
                {
                    dzswjId = item.GetEnterpriseLocalTaxID();
                    if (dzswjId == id)
                    {
                        caType = CAType.LN_CA;
                        return item;
                    }
                }

            }
            catch (Exception ex)
            {
            }

            try
            {
                //个人证书
                LnEngine.caType = CAType.PWD;

                engine = new LnEngine();
                LnCertificateCollection certs = new LnCertificateCollection(engine);
                certs.InitCert();
                dzswjId = string.Empty;

                foreach (LnCertificate item in certs)
                {
                    try
                    {
                        string dn = item.GetDnCN();
                        string[] temp = dn.Split('@');
                        dzswjId = temp[1].Split('|')[1];
                    }
                    catch
                    {
                    }

                    if (dzswjId == id)
                    {
                        // caType tells the caller which pass produced the match.
                        caType = CAType.PWD;
                        return item;
                    }
                }

            }
            catch (Exception ex)
            {
            }

            return null;
        }
        /// <summary>
        /// 读取证书
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static String GetLnCertficateString(String id)
        {
            // Only the enterprise (LN_CA) pass is made here, and there is no try/catch, so errors
            // from LnEngine or InitCert reach the caller.
            String certstring = String.Empty;

            LnEngine engine;
            LnCertificateCollection result;
            String dzswjId = String.Empty;

            LnEngine.caType = CAType.LN_CA;
            engine = new LnEngine();

            LnCertificateCollection certs = new LnCertificateCollection(engine);

            certs.InitCert();

            result = certs.Find(X509FindType.FindByTimeValid, DateTime.Now, false);


            dzswjId = string.Empty;

            // 遍历证书
            foreach (LnCertificate item in result)
            {
                dzswjId = item.GetEnterpriseLocalTaxID();
                if (dzswjId == id)
                {

                    //以Base64编码的
                    byte[] ent = item.Export(X509ContentType.Cert);
                    certstring = System.Convert.ToBase64String(ent);

                    return certstring;
                }
            }
            // No match returns null, not the empty certstring.
            return null;
        }

        /// <summary>
        /// 读取证书
        /// </summary>
        /// <returns></returns>
        public static String GetLnCertficateString()
        {
            // Relies on GlobalInfo.EnterpriseInfo.NSRSBH having been set before the call.
            String dzswjId = IEDP.GlobalInfo.EnterpriseInfo.NSRSBH;

            return CredManager.GetLnCertficateString(dzswjId);
        }
        /// <summary>
        /// 读取灵安证书
        /// </summary>
        /// <returns></returns>
        public static X509Certificate GetLnCertficate()
        {
            string dzswjId = IEDP.GlobalInfo.EnterpriseInfo.NSRSBH;
            return CredManager.GetLnCertficate(dzswjId);
        }

        /// <summary>
        /// 读取证书有效期
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static DateTime[] GetLnCertLifeTime(string id)
        {
            // Index 0 holds NotBefore and index 1 holds NotAfter.
            DateTime[] lDateTimes = new DateTime[2];

            LnEngine engine;

            LnEngine.caType = CAType.LN_CA;
            engine = new LnEngine();

            LnCertificateCollection certs = new LnCertificateCollection(engine);
            certs.InitCert();

            string dzswjId = string.Empty;

            // 遍历证书
            foreach (LnCertificate item in certs)
            {
                dzswjId = item.GetEnterpriseLocalTaxID();
                if (dzswjId == id)
                {
                    lDateTimes[0] = item.NotBefore;
                    lDateTimes[1] = item.NotAfter;
                    return lDateTimes;
                }
            }
            // Null when no enterprise certificate has the id; personal certificates are not
            // searched.
            return null;
        }
        /// <summary>
        /// 灵安有效期
        /// </summary>
        /// <returns></returns>
        public static DateTime[] GetLnCertLifeTime()
        {
            string dzswjId = IEDP.GlobalInfo.EnterpriseInfo.NSRSBH;
            return CredManager.GetLnCertLifeTime(dzswjId);
        }

        /// <summary>
        /// 灵安Key链接状态
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool IsLnKeyConnected(string id)
        {
            // The loops below do not stop at a match. Both passes always run, and stat ends true
            // if any time-valid certificate in either pass has the id.
            bool stat = false;

            LnEngine engine;
            LnCertificateCollection result;

            string dzswjId = string.Empty;

            try
            {
                //企业证书
                LnEngine.caType = CAType.LN_CA;


                engine = new LnEngine();

                LnCertificateCollection certs = new LnCertificateCollection(engine);

                certs.InitCert();

                result = certs.Find(X509FindType.FindByTimeValid, DateTime.Now, false);


                // 遍历证书
                foreach (LnCertificate item in result)
                {
                    dzswjId = item.GetEnterpriseLocalTaxID();
                    if (dzswjId == id)
                    {
                        stat = true;
                    }
                }

            }
            catch (Exception ex)
            {
            }

            // 个人证书
            try
            {

                LnEngine.caType = CAType.PWD;


                engine = new LnEngine();

                LnCertificateCollection certs = new LnCertificateCollection(engine);

                certs.InitCert();

                result = certs.Find(X509FindType.FindByTimeValid, DateTime.Now, false);


                dzswjId = string.Empty;

                foreach (LnCertificate item in result)
                {
                    try
                    {
                        string dn = item.GetDnCN();
                        string[] temp = dn.Split('@');
                        dzswjId = temp[1].Split('|')[1];
                    }
                    catch (Exception ex)
                    {

                    }

                    if (dzswjId == id)
                    {
                        stat = true;
                    }
                }

            }
            catch (Exception ex)
            {
            }

            return stat;
        }
        /// <summary>
        /// 链接状态
        /// </summary>
        /// <returns></returns>
        public static bool IsKeyConnected(string id)
        {
            // Same two-pass check as IsLnKeyConnected but without the time filter, so a connected
            // key whose certificate has expired still counts as connected.
            bool stat = false;

            LnEngine engine;

            string dzswjId = string.Empty;


            try
            {

                LnEngine.caType = CAType.LN_CA;


                engine = new LnEngine();

                LnCertificateCollection certs = new LnCertificateCollection(engine);

                certs.InitCert();

                // 遍历证书
                foreach (LnCertificate item in certs)
                {
                    dzswjId = item.GetEnterpriseLocalTaxID();
                    if (dzswjId == id)
                    {
                        stat = true;
                    }
                }

            }
            catch (Exception ex)
            {
            }

            // 个人证书
            try
            {

                LnEngine.caType = CAType.PWD;


                engine = new LnEngine();

                LnCertificateCollection certs = new LnCertificateCollection(engine);

                certs.InitCert();
                dzswjId = string.Empty;

                foreach (LnCertificate item in certs)
                {
                    try
                    {
                        string dn = item.GetDnCN();
                        string[] temp = dn.Split('@');
                        dzswjId = temp[1].Split('|')[1];
                    }
                    catch (Exception ex)
                    {

                    }

                    if (dzswjId == id)
                    {
                        stat = true;
                    }
                }

            }
            catch (Exception ex)
            {
            }

            return stat;
        }
        /// <summary>
        /// 灵安证书查询
        /// </summary>
        /// <returns></returns>
        public static bool IsLnKeyConnected()
        {
            
            try
            {
                string dzswjId = IEDP.GlobalInfo.EnterpriseInfo.NSRSBH;
                // Errors are rethrown as a plain Exception carrying only the original message, so
                // callers lose the original exception type.
                return CredManager.IsLnKeyConnected(dzswjId);
            }
            catch (Exception ex)
            {

                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 证书状态
        /// </summary>
        /// <returns></returns>
        public static bool IsKeyConnected()
        {

            try
            {
                string dzswjId = IEDP.GlobalInfo.EnterpriseInfo.NSRSBH;
                return CredManager.IsKeyConnected(dzswjId);
            }
            catch (Exception ex)
            {

                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// 校验证书是否链接
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static bool IsValidLnKeyConnected(out string msg)
        {
            // The dialog is shown only when the first check fails; if the key is already present,
            // the result is true and msg stays empty.
            bool result = true;
            //检验证书是否链接正确
            msg = string.Empty;

            if (!IsLnKeyConnected())
            {
                // TokenPrompt(false) is shown modally and disposed as soon as its result has been
                // read.
                TokenPrompt prompt = new TokenPrompt(false);
                DialogResult dr = prompt.ShowDialog();
                prompt.Dispose();
                if (dr == DialogResult.OK)
                {
                    // After OK, the key is checked once more; a second failure returns false with
                    // msg left empty.
                    if (IsLnKeyConnected())
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {
                    // "cancel" lets callers tell a dismissed dialog apart from a failed recheck.
                    msg = "cancel";

                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// 校验证书是否链接
        /// </summary>
        /// <returns></returns>
        public static bool IsValidKeyConnected()
        {
            bool validcert = true;

            string msg = String.Empty;
            int days = 0;
            CAType caType;

            // 用初始化程序设置的纳税人识别号码
            if (!IsKeyConnected())
            {
                TokenPrompt prompt = new TokenPrompt(false);
                DialogResult dr = prompt.ShowDialog();
                prompt.Dispose();
                if (dr == DialogResult.OK)
                {
                    if (IsKeyConnected())
                    {
                        // The as cast yields null either when nothing matched or when the match is
                        // not an LnCertificate; both cases lead to the "no valid certificate" box.
                        LnCertificate cert =
                            GetCertficate(IEDP.GlobalInfo.EnterpriseInfo.NSRSBH, out caType) as LnCertificate;
                        if (cert != null)
                        {
                            // Dates are passed as strings and parsed in GetCertStatus. msg and
                            // days are filled by it, while the switch decides the return value and
                            // which message box appears.
                            CertState status =
                                GetCertStatus(cert.GetEffectiveDateString(), cert.GetExpirationDateString(), out msg,
                                              out days);
                            switch (status)
                            {
                                case CertState.Normal:
                                    msg = "有效";
                                    validcert = true;
                                    break;
                                case CertState.Waring:
                                    // In this retry route, the expiry date is shown as the raw
                                    // string from the certificate.
                                    MessageBox.Show("您的CA证书将于" + cert.GetExpirationDateString() + "到期，请及时去有关部门办理新证书！",
                                                    "提示信息",
                                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                    validcert = true;
                                    break;
                                case CertState.Expired:
                                    MessageBox.Show("您的数字证书已超期，请马上去有关部门办理新证书！", "错误信息", MessageBoxButtons.OK,
                                                    MessageBoxIcon.Hand);
                                    validcert = false;
                                    break;
                                // Any other status leaves validcert at its initial true.
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            validcert = false;
                            MessageBox.Show("没有读取到有效的证书，请与有关部门联系！", "错误信息", MessageBoxButtons.OK,
                                            MessageBoxIcon.Exclamation);
                        }
                    }
                    else
                    {
                        validcert = false;
                        MessageBox.Show("没有插入USBKEY，或者插入的USBKEY不正确，重新插入正确的USBKEY！", "错误信息", MessageBoxButtons.OK,
                                        MessageBoxIcon.Exclamation);
                    }
                }
                else
                {
                    msg = "cancel";

                    validcert = false;
                }

                return validcert;
            }

            // Direct route, taken when the key was present on the first check.
            LnCertificate cert2 =
                GetCertficate(IEDP.GlobalInfo.EnterpriseInfo.NSRSBH, out caType) as LnCertificate;
            if (cert2 != null)
            {
                CertState status =
                    GetCertStatus(cert2.GetEffectiveDateString(), cert2.GetExpirationDateString(), out msg,
                                  out days);
                switch (status)
                {
                    case CertState.Normal:
                        msg = "有效";
                        validcert = true;
                        break;
                    case CertState.Waring:
                        validcert = true;
                        // Here the expiry string is parsed and reformatted as year-month-day
                        // before it is shown, so a string DateTime.Parse cannot read throws at
                        // this point.
                        MessageBox.Show("您的CA证书将于" + DateTime.Parse(cert2.GetExpirationDateString()).ToString("yyyy年MM月dd日") + "到期，请及时去有关部门办理新证书！", "提示信息",
                                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        break;
                    case CertState.Expired:
                        validcert = false;
                        MessageBox.Show("您的数字证书已超期，请马上去有关部门办理新证书！", "错误信息", MessageBoxButtons.OK,
                                        MessageBoxIcon.Hand);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                validcert = false;
                MessageBox.Show("没有读取到有效的证书，请与有关部门联系！", "错误信息", MessageBoxButtons.OK,
                                MessageBoxIcon.Exclamation);
            }
            return validcert;
        }
        /// <summary>
        /// 获取状态
        /// </summary>
        /// <param name="dt1"></param>
        /// <param name="dt2"></param>
        /// <param name="msg"></param>
        /// <param name="days"></param>
        /// <returns></returns>
        static private CertState GetCertStatus(string dt1, string dt2, out string msg, out int days)
        {
            // The inputs are parsed with DateTime.Parse under the current culture. inteval is the
            // number of days since the effective date, and inteval1 is the number of days left
            // until expiry.
            days = 0;
            DateTime now = DateTime.Now;
            DateTime dt = System.DateTime.Parse(dt1);
            DateTime dt_9 = System.DateTime.Parse(dt2);

            TimeSpan Ts = now - dt;

            double inteval = Ts.TotalDays;

            Ts = dt_9 - now;

            double inteval1 = Ts.TotalDays;

            // A certificate that is not yet effective (negative inteval) is reported as Expired,
            // the same as one past its expiry date.
            if (inteval < 0 || inteval1 < 0)
            {
                msg = "已超期";

                return CertState.Expired;
            }
            else if (inteval1 > 0 && inteval1 < 30)
            {
                // Convert.ToInt16 rounds to the nearest whole day. For example, 12.6 days left
                // gives days = 13 and a Waring status, while 45 days left gives Normal with days
                // left at 0.
                days = System.Convert.ToInt16(inteval1);
                msg = "即将过期";
                return CertState.Waring;
            }
            else
            {
                msg = "有效";
                return CertState.Normal;
            }
        }
    }
}
