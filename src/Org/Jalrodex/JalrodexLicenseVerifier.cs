/*
 * Keeps one license record in public string fields, moves it to and from an XML file or the
 * current user's registry, and checks an ECDSA signature over the customer name and expiry date.
 * The licenseData string holds a Base64 public key followed by a Base64 signature. PackLicenseData
 * builds it from publicKey and sigLicense, and UnpackLicenseData splits it back into them.
 * Verification reads the record, unpacks it, then runs VerifySig. Importing a file writes it to
 * the registry only after it verifies, and ValidateLicense adds an expiry check to the registry
 * path.
 */
using System;
using System.Globalization;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Org.Jalrodex
{
    public class JalrodexLicenseVerifier
    {

        protected AsymmetricKeyParameter privateKey = null;
        /// <summary>
        /// Set by CreatePublicKeyFrom64BaseString and read when packing and verifying; VerifySig
        /// needs it set first, which UnpackLicenseData does.
        /// </summary>
        protected AsymmetricKeyParameter publicKey = null;

        /// <summary>
        /// Raw signature bytes; PackLicenseData needs them set beforehand, and UnpackLicenseData
        /// overwrites them from licenseData.
        /// </summary>
        protected byte[] sigLicense;

        //for store license, function XmlLicenseWriter(); and RegistryLicenseWriter();   need this
        public string licenseName;
        /// <summary>
        /// Only customerName and expireDate feed the signed data, so changing either breaks the
        /// signature, while the product fields and licenseName are not covered by it.
        /// </summary>
        public string customerName;
        public string expireDate;


        public string productName;
        public string productVersion;

        //when write to registry or xml files, this memeber var is also write to the file.
        public string licenseData;


        /// <summary>
        /// Joins the two signed fields with no separator, so customerName "Ann" and expireDate "X"
        /// give "AnnX", and a null field adds nothing. The bytes come from Encoding.Default, so
        /// signer and verifier must share that encoding for non-ASCII names.
        /// </summary>
        public byte[] GetSigData()
        {

            string license_str;
            //for dynamic pack
            license_str = customerName + expireDate;

            return Encoding.Default.GetBytes(license_str);
        }

        /// <summary>
        /// DER-encodes publicKey as a SubjectPublicKeyInfo and returns it as Base64; decoding it
        /// again and casting makes the call throw if the key is not an elliptic-curve key.
        /// </summary>
        public string ConvertPublicKeyTo64BaseString()
        {

            byte[] publicKeyBytes = SubjectPublicKeyInfoFactory
                    //notice here DER-encoded to Byte Array
                    .CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded();


            ECPublicKeyParameters publicKeyParm =
                (ECPublicKeyParameters)PublicKeyFactory.CreateKey(publicKeyBytes);



            var base64_chars =
                Convert.ToBase64String(publicKeyBytes);

            return base64_chars;

        }


        /// <summary>
        /// Inverse of ConvertPublicKeyTo64BaseString; throws FormatException on bad Base64 and an
        /// invalid cast if the decoded key is not an EC key.
        /// </summary>
        public void CreatePublicKeyFrom64BaseString(string pkeyString)
        {
            byte[] publicKeyBytes = Convert.FromBase64String(pkeyString);

            publicKey = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(publicKeyBytes);
        }


        /// <summary>
        /// The two Base64 parts are joined with no separator, so the split in UnpackLicenseData
        /// depends on the key part always having the same length.
        /// </summary>
        public void PackLicenseData()
        {

            string pk_64 = ConvertPublicKeyTo64BaseString();

            string sig_64 = Convert.ToBase64String(sigLicense);


            licenseData = pk_64 + sig_64;
        }

        /// <summary>
        /// The first 312 characters are taken as the key text and the rest as the signature; a null
        /// licenseData or one shorter than 312 characters makes this throw.
        /// </summary>
        public void UnpackLicenseData()
        {
            string pk_64 = licenseData.Substring(0, 312);

            string sig_64 =
                licenseData.Substring(312, licenseData.Length - 312);



            CreatePublicKeyFrom64BaseString(pk_64);

            sigLicense = Convert.FromBase64String(sig_64);
        }

        //XML encoding "UTF-8"
        public bool XmlLicenseWriter(string fileName)
        {

            // The first argument writes a byte-order mark; the second makes the encoder throw on
            // invalid characters instead of replacing them.
            Encoding encoding = new UTF8Encoding(true, true);
            // Creates or overwrites the file; on failure the method throws rather than returning
            // false, so true is its only return value.
            XmlTextWriter writer = new XmlTextWriter(fileName, encoding);

            writer.WriteStartDocument();

            // The root and child element names here must match the cases in XmlLicenseReader for a
            // written file to read back.
            writer.WriteStartElement("JalrodexLicense");

            writer.WriteStartElement("ProductName");
            writer.WriteString(productName);
            writer.WriteEndElement();

            writer.WriteStartElement("ProductVersion");
            writer.WriteString(productVersion);
            writer.WriteEndElement();

            writer.WriteStartElement("CustomerName");
            writer.WriteString(customerName);
            writer.WriteEndElement();

            writer.WriteStartElement("ExpireDate");
            writer.WriteString(expireDate);
            writer.WriteEndElement();

            writer.WriteStartElement("LicenseData");
            writer.WriteString(licenseData);
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();

            writer.Close();

            return true;
        }

        //XML encoding "UTF-8"
        public bool XmlLicenseReader(string fileName)
        {
            XmlTextReader reader = new XmlTextReader(fileName);
            // A document with a DTD makes Read throw, and no external resources are fetched.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.XmlResolver = null;
            while (reader.Read())
            {
                reader.MoveToElement();

                // Matches by name only, so elements are read in any order or nesting and unknown
                // ones are skipped. Fields missing from the file keep their previous values.
                switch (reader.Name)
                {
                    case "JalrodexLicense":
                        licenseName = "JalrodexLicense";
                        break;

                    case "ProductName":
                        // ReadString returns the element's text content and leaves the reader on
                        // its end tag, which the next Read moves past.
                        productName = reader.ReadString();
                        break;
                    case "ProductVersion":
                        productVersion = reader.ReadString();
                        break;

                    case "CustomerName":
                        customerName = reader.ReadString();
                        break;

                    case "ExpireDate":
                        expireDate = reader.ReadString();
                        break;

                    case "LicenseData":
                        licenseData = reader.ReadString();
                        break;
                }
            }

            // Prints every field, licenseData included, to the console; the method returns true on
            // any run that does not throw.
            Console.WriteLine("LicenseName:" + licenseName);
            Console.WriteLine("ProductName:" + productName);
            Console.WriteLine("ProductVersion:" + productVersion);
            Console.WriteLine("CustomerName:" + customerName);
            Console.WriteLine("ExpireDate:" + expireDate);
            Console.WriteLine("LicenseData:" + licenseData);

            return true;
        }


        /**
         *     [HKEY_CURRENT_USER\Software\Jalrodex\License]
         *  	          "LicenseName"="JalrodexLicense"
         *               "ProductName"="..."
         *               "ProductVersion"="1.0.0"
         *               "CustomerName"="..."
         *               "ExpireDate"="2017-12-11"
         *               "LicenseData"="AQEABQBZXMC+XMC1+AAAAAAAA..."
         *
        */
        public bool RegistryLicenseReader()
        {

            try
            {
                // OpenSubKey returns null for a missing key, so an absent key ends in an exception
                // caught below. A missing value reads as null, and a non-string value fails the
                // cast.
                RegistryKey softwareKey = Registry.CurrentUser.OpenSubKey("Software\\Jalrodex");

                RegistryKey licenseKey = softwareKey.OpenSubKey("License");

                licenseName = (string)licenseKey.GetValue("LicenseName");
                productName = (string)licenseKey.GetValue("ProductName");
                productVersion = (string)licenseKey.GetValue("ProductVersion");
                customerName = (string)licenseKey.GetValue("CustomerName");
                expireDate = (string)licenseKey.GetValue("ExpireDate");
                licenseData = (string)licenseKey.GetValue("LicenseData");


            }
            catch (Exception)
            {
                Console.WriteLine("Read registry error!");
                return false;
            }

            return true;
        }

        /**
         *     [HKEY_CURRENT_USER\Software\Jalrodex\License]
         *  	          "LicenseName"="JalrodexLicense"
         *               "ProductName"="..."
         *               "ProductVersion"="1.0.0"
         *               "CustomerName"="..."
         *               "ExpireDate"="2017-12-11"
         *               "LicenseData"="AQEABQBZXMC+XMC1+AAAAAAAA..."
         *
        */
        public bool RegistryLicenseWriter()
        {
            try
            {
                // CreateSubKey opens the key or creates it. Values are written one by one, so a
                // failure partway through leaves the earlier ones in place.
                RegistryKey softwareKey = Registry.CurrentUser.CreateSubKey("Software\\Jalrodex");

                RegistryKey licenseKey = softwareKey.CreateSubKey("License");


                // SetValue throws on a null value, so every field must be set before this call for
                // it to return true.
                licenseKey.SetValue("LicenseName", licenseName);
                licenseKey.SetValue("ProductName", productName);
                licenseKey.SetValue("ProductVersion", productVersion);
                licenseKey.SetValue("CustomerName", customerName);
                licenseKey.SetValue("ExpireDate", expireDate);
                licenseKey.SetValue("LicenseData", licenseData);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public bool VerifySig()
        {
            ISigner sig = SignerUtilities.GetSigner("ECDSA");

            // do not forget publicKey
            sig.Init(false, publicKey);

            // Rebuilds the signed bytes from the current customerName and expireDate, so these
            // must hold exactly the values that were signed.
            var sigData = GetSigData();
            sig.BlockUpdate(sigData, 0, sigData.Length);

            if (!sig.VerifySignature(sigLicense))
            {
                Console.WriteLine("ECDSA verification failed");
                return false;
            }
            return true;
        }

        public bool VerfiyLicense()
        {
            // The key and signature come out of licenseData itself, replacing any publicKey set
            // earlier; exceptions from unpacking propagate to the caller.
            UnpackLicenseData();
            return VerifySig();

        }

        public bool VerifyLicenseFile(string fileName)
        {
            // The reader's result is not checked, since it returns true or throws; a missing or
            // malformed file throws out of this method.
            XmlLicenseReader(fileName);
            return VerfiyLicense();
        }

        /**
	    * 导入并验证license文件
	    *
	    * @param fileName 要导入的license文件的路径
	    *
	    *            读取License文件并验证其合法性，如果验证通过
	    *            则将该license写入注册表保存
	    *
	    */
        public bool ImportAndVerifyLicenseFile(string fileName)
        {

            // The registry is written only when the signature verifies, and the write's own result
            // becomes the return value.
            if (VerifyLicenseFile(fileName))
            {

                return RegistryLicenseWriter();
            }

            return false;
        }

        public bool VerifyLicenseRegistry()
        {
            // Reader failures give false, but exceptions thrown while unpacking licenseData still
            // propagate.
            if (RegistryLicenseReader()) return VerfiyLicense();

            return false;
        }

        /**
         * 包括RegistryLicenseReader(); 以及VerifyLicense();
        */
        public bool ValidateLicense()
        {
            if (VerifyLicenseRegistry())
            {
                try
                {
                    // Must be a four-digit year, month and day joined by hyphens, parsed in the
                    // invariant culture; any other form throws and is caught below as false.
                    DateTime expDate = DateTime.ParseExact(expireDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);

                    // Only the date parts are compared, so the license stays valid through its
                    // expiry day. An expiry equal to today compares as 0 and passes; one a day
                    // earlier compares below 0 and fails.
                    if (DateTime.Compare(expDate.Date, DateTime.Now.Date) < 0)
                    {
                        // Throwing here sends expiry into the same catch as a parse failure, so
                        // both return false.
                        throw new Exception();
                    }

                }
                catch (Exception)
                {
                    return false;
                }


                return true;
            }


            return false;
        }

    }

}
