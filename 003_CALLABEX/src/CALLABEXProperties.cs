using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;

//----------------------------------------------
// CALLABEXProperties.cs
// Adapter Managed Extension for properties files
// AMXopen


namespace CALLABEX
{
    /// <summary>
    /// Collection of property file operations
    /// </summary>
    public class CALLABEXProperties
    {
        /// <summary>
        /// Private, so callers outside this class can only catch it as Exception. The message holds
        /// just the failing method name, and the original exception is not attached.
        /// </summary>
        private class CustomException : Exception 
        {   
            public CustomException(String message) : base(message) {} 
        }

        /// <summary>
        /// Shared by every caller and filled only once: whichever properties file is read first
        /// serves all later lookups until PropertyReset. Keys compare without regard to case.
        /// </summary>
        static Hashtable htProperties = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

        public static string strVersion="1.4.8";

/// <summary>
/// Get the password from the password file
/// </summary>
/// <param name="strFile">the full path of the password file</param>
/// <returns>the decrypted password</returns>
/// <exception cref="CustomException"> If the password file does not exists of the password file
/// does not decrypt correctly</exception>
/// 
    public static string GetPasswd(string strFile)
    {
            // No lock hash and no supplied password, so a password file that carries a hash is
            // refused.
            return GetPasswd(strFile, "", "");
    }

        public static string GetPasswd(AdapterPropertyValues stProperties)
        {
            string sPasswdFile = stProperties.stPasswdFile;
            string sPropertyHash = "";

            // Only "true", in any letter case, turns the lock on. Otherwise the empty hash lets
            // GetPasswd accept only a password file without a stored hash.
            if (stProperties.stLock .Equals ("true",StringComparison.OrdinalIgnoreCase ))
            {
                // The properties-file hash is passed into the schema-file call, so the lock value
                // depends on both files. A missing file throws from File.ReadAllText directly, not
                // as CustomException.
                sPropertyHash = GetPropertyHash(stProperties.stPropertiesFile, sPropertyHash);
                sPropertyHash = GetPropertyHash(stProperties.stSchema, sPropertyHash);
            }

            return GetPasswd(sPasswdFile, sPropertyHash, "");
        }

        /// <summary>
        /// Encrypt a clear string
        /// </summary>
        /// <param name="strClear">the clear string to encrypt</param>
        /// <returns>the encrypted string</returns>
        /// <exception cref="CustomException"> If the clear string doesn't encrypt
        /// </exception>
        public static string Encrypt(string strClear)
        {
            string strEncr = "";
            // The array named InitVector goes in as the DES key and IncKey as the IV. Decrypt must
            // pass the same arrays in the same order, or existing password files stop decrypting.
            byte[] InitVector = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF };
            byte[] IncKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] Buff = null;

            // Only logged; encryption still proceeds.
            if (System.Diagnostics.Debugger.IsAttached) Logger.log(1, "Error: CALLABEXProperties Encrypt debugger attached");

            try
            {
                Encoding enc = new UTF8Encoding();
                DES cryp = new DESCryptoServiceProvider();
                ICryptoTransform encrypt = cryp.CreateEncryptor(InitVector, IncKey);

                // With the default PKCS7 padding, output is rounded up to whole 8-byte blocks: 6
                // bytes become 8 (12 Base64 characters), and 8 bytes become 16 (24 characters).
                Buff = encrypt.TransformFinalBlock(enc.GetBytes(strClear), 0, enc.GetByteCount(strClear));
                strEncr = Convert.ToBase64String(Buff);
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: CALLABEXProperties Encrypt failed " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("CALLABEXProperties Encrypt");
            }
            return strEncr;
        }

        /// <summary>
        /// Decrypt a encrypted string
        /// </summary>
        /// <param name="strEncrypted">the encrypted string to decrypt</param>
        /// <returns>the clear string</returns>
        /// <exception cref="CustomException"> If the string doesn't decrypt correctly
        /// </exception>
        public static string Decrypt(string strEncrypted)
        {
            string cleartext = "";
            byte[] InitVector = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF };
            byte[] IncKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] Buff = null;
            if (System.Diagnostics.Debugger.IsAttached) Logger.log(1, "Error: CALLABEXProperties Decrypt debugger attached");

            try
            {
                Encoding enc = new UTF8Encoding();
                DES cryp = new DESCryptoServiceProvider();
                ICryptoTransform encrypt = cryp.CreateEncryptor(InitVector, IncKey);

                // Text that is not valid Base64, including null, or that fails the padding check
                // on decrypt, ends as CustomException.
                Buff = Convert.FromBase64String(strEncrypted);
                ICryptoTransform decrypt = cryp.CreateDecryptor(InitVector, IncKey);
                cleartext = enc.GetString(decrypt.TransformFinalBlock(Buff, 0, Buff.Length));
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: CALLABEXProperties Decrypt failed " + e.Message);
                Logger.log(2, e.StackTrace );
                throw new CustomException("CALLABEXProperties Decrypt");
            }

            return cleartext;
        }



        /// <summary>
        /// Get the password from the password file
        /// </summary>
        /// <param name="strFile">the full path of the password file</param>
        /// <returns>the decrypted password</returns>
        /// <exception cref="CustomException"> If the password file does not exists of the password file
        /// does not decrypt correctly</exception>
        public static string GetPasswd(string strFile, string sHash, string sPassword)
        {
            string strClear = null;
            string strEncrypted = null;
            string sHashKey = "";

            if (System.Diagnostics.Debugger.IsAttached) Logger.log(1,"Warning: AMXproperties GetPasswd debugger attached");
            
            try
            {
                if (strFile.Length > 0)
                {
                    //  Read file contents
                    if (sPassword.Length > 0)
                    {
                        // A supplied password skips reading the file but still reaches the rewrite
                        // below, so the file is always overwritten with it.
                        strClear = sPassword;
                        strEncrypted = sPassword;
                    }
                    else
                    {
                        Stream strIn = File.OpenRead(strFile);
                        StreamReader TxtIn = new StreamReader(strIn);
                        strClear = TxtIn.ReadLine();
                        strEncrypted = TxtIn.ReadLine();
                        sHashKey = TxtIn.ReadLine();
                        TxtIn.Close();
                        strIn.Close();
                        strIn = null;
                    }

                    // Encrypt the raw password
                    if (strClear.Length > 0)
                    {
                        // The hash is appended before encrypting, so it is stored inside the
                        // ciphertext; password "pw" with hash "ab12" encrypts "pwab12".
                        string str_raw_plus_hash = Encrypt(strClear + sHash);
                        Logger.log(2, "CALLABEXProperties GetPasswd Encrypting password for the first time hash " + sHash);
                        //overwrite the password  file
                        TextWriter Out = new StreamWriter(strFile);
                        Out.WriteLine();                        //clear out placeholder
                        Out.WriteLine(str_raw_plus_hash);
                        Out.WriteLine(sHash);
                        Out.Close();
                        sHashKey = sHash;
                    }
                    else
                    {
                        //  Decrypt the valid password
                        strClear = Decrypt(strEncrypted);
                    }

                    // password made less secure but immoveable if property file is the same and properties file and password file is paired
                    if (!String.IsNullOrEmpty(sHashKey))
                    {
                        // A locked file opened without a hash, as through the one-argument
                        // overload, is refused.
                        if (  sHash.Length == 0)
                        {
                            Logger.log(1, "Error: CALLABEXProperties GetPasswd password file " + strFile + " is locked to a  properties file");
                            throw new CustomException("CALLABEXProperties GetPasswd");
                        }
                        // Ordinal, case-sensitive comparison, so the hash given must match the
                        // stored third line exactly.
                        if (!sHashKey.Equals(sHash))
                        {
                            Logger.log(1, "Error: CALLABEXProperties GetPasswd properties file has been tampered with. It does not match " + strFile);
                            throw new CustomException("CALLABEXProperties GetPasswd");
                        }
                            // Removes the appended hash: decrypted "pwab12" with hash "ab12"
                            // returns "pw".
                            strClear = strClear.Replace(sHashKey, "");
                    }
                }
                return strClear;
            }
            catch (FileNotFoundException e)
            {
                Logger.log(1, "Error: CALLABEXProperties GetPasswd bad file " + strFile + " " + e.Message);
                throw new CustomException("CALLABEXProperties getPasswd");
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: CALLABEXProperties GetPasswd failed on " + strFile + " " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("CALLABEXProperties GetPasswd");
            }
        }

        /// <summary>
        /// Get the password from the password file in secure string simulated
        /// </summary>
        /// <param name="strFile">the full path of the password file</param>
        /// <returns>the decrypted password in secure string format(in c# its the same as in vb)</returns>
        /// <exception cref="CustomException"> If the password file does not exists of the password file
        /// does not decrypt correctly</exception>
        /// 
        public static System.Security.SecureString GetPasswdSS(AdapterPropertyValues stProperties)
        {
            string sPass;
            System.Security.SecureString iPass = new System.Security.SecureString();

            // An empty stPasswdFile makes GetPasswd return null, and the loop below then throws.
            sPass = GetPasswd(stProperties);

            foreach (char c in sPass)
            {
                iPass.AppendChar(c);
            }
            return iPass;
        }


        public static string GetPropertyHash(string sFile, string sPropertyHash)
        {
            // Only the file contents, not its path, are passed to the hash.
            String sTmp = File.ReadAllText(sFile);
            sPropertyHash = Transaction.GetHash(sTmp, sPropertyHash);
            return sPropertyHash;
        }

        /// <summary>
        /// Get a value from the properties file using the property name
        /// </summary>
        /// <param name="sPropertyFileName">the full path of the properties file</param>
        /// <param name="sProperty">the property name</param>
        /// <returns>the property value</returns>
        /// <exception cref="CustomException"> If the properties file does not exists
        /// does not have the property name</exception>
        /// 
        public static string PropertyValue(string sPropertyFileName, String sProperty)
        {
            return PropertyValue( sPropertyFileName,sProperty, "");
        }

        public static void PropertyReset(string sPropertyFile)
        {
            // The only way to load a different file or reread a changed one, since ReadProperties
            // skips loading while the table holds anything.
            htProperties.Clear();
            ReadProperties(sPropertyFile);
        }

        public static string PropertyValue(string sPropertyFileName, String sProperty, String sPropertyDefaultValue)
        {
            string sResult = "";

            // Loads only while the table is empty; once it is filled, sPropertyFileName is
            // ignored.
            ReadProperties(sPropertyFileName);

            string sPropertyTmp = sProperty.ToLower();
            if (htProperties.Contains(sPropertyTmp))
                sResult = htProperties[sPropertyTmp].ToString();
            else
            {
                // An empty default is not stored, so the property stays missing for
                // PropertyExists. A non-empty default is stored, so later lookups and
                // PropertyExists see it.
                if (String.IsNullOrEmpty(sPropertyDefaultValue))
                    sResult = "";
                else
                {
                    sResult = sPropertyDefaultValue;
                    // Stored under the caller's spelling; the case-insensitive table still finds
                    // it under any spelling.
                    htProperties.Add(sProperty, sPropertyDefaultValue);
                }
            }
            return sResult;
        }

        public static String SetCurrentDirectory(String sPropertyFileName)
        {
            String sTmp = sPropertyFileName;
            // Splits at the last slash or backslash: C:\cfg\a.properties sets the working
            // directory to C:\cfg and returns a.properties. A name without a separator is returned
            // unchanged, and the directory is left alone.
            int iSeparator = sPropertyFileName.LastIndexOfAny(new char[] { '\\', '/' });
            if (iSeparator >= 0)
            {
                try
                {
                    sTmp = sPropertyFileName.Substring(iSeparator + 1);
                    string sPath = sPropertyFileName.Substring(0, iSeparator);
                    // Changes the working directory for the whole process, so later relative paths
                    // resolve against it. A failure, such as the empty directory left by a leading
                    // separator, ends the process with exit code -1 instead of throwing.
                    Directory.SetCurrentDirectory(sPath);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e.Message);
                    Console.WriteLine("Current Directory " + Directory.GetCurrentDirectory());
                    Environment.Exit(-1);
                }

            }
            return sTmp;
        }


        /// <summary>
        /// Read a properties file into a Hashtable. Add the properties that have default values. 
        /// </summary>
        /// <param name="sPropertyFileName">the full path of the properties file</param>
        private static void ReadProperties(String sPropertyFileName)
        {
            // A file with no valid properties leaves the table empty, so it is reopened on every
            // call and PropertyExists keeps throwing.
            if (htProperties.Count == 0)
            {
                string sTxt, sVal;
                Stream strIn;
                StreamReader Reader;
                try
                {
                    strIn = File.OpenRead(sPropertyFileName);
                    Reader = new StreamReader(strIn);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: CALLABEXProperties PropertyValue " + e.Message);
                    throw new CustomException("CALLABEXProperties PropertyValue");
                }

                sTxt = Reader.ReadLine();
                while (sTxt != null)
                {
                    // Lines under two characters, blank ones included, are skipped. A comment must
                    // start with // in the first column, so an indented comment without '=' ends
                    // the process.
                    if (sTxt.Length >= 2 && !sTxt.Substring(0, 2).Equals("//"))
                    {
                        int iEqual = sTxt.IndexOf('=');
                        if (iEqual > 0)
                        {
                            sVal = sTxt.Substring(0, iEqual);
                            sVal = sVal.Trim();
                            sVal = sVal.ToLower();
                            sTxt = sTxt.Substring(iEqual + 1);
                            while (sTxt.StartsWith(" ")) sTxt = sTxt.Substring(1);
                            while (sTxt.EndsWith(" "))
                                sTxt = sTxt.Substring(0, sTxt.Length - 1);

                            // Duplicates are detected without regard to case and end the process.
                            if (htProperties.Contains(sVal))
                            {
                                Console.WriteLine("Error: Duplicate property " + sVal);
                                Environment.Exit(-1);
                            }
                            else
                                htProperties.Add(sVal, sTxt);
                        }
                        else
                        {
                            Console.WriteLine("Error: CALLABEXProperties PropertyValue Properties File " + sPropertyFileName + " bad property " + sTxt);
                            Environment.Exit(-1);
                        }
                    }
                    sTxt = Reader.ReadLine();
                }
                Reader.Close();
                strIn.Close();
            }
        }


        /// <summary>
        /// Check if a properties file contains the requested property name
        /// </summary>
        /// <param name="sProperty">the property name</param>
        /// <returns>
        /// true iff the property exists
        /// </returns>
        public static bool PropertyExists(String sProperty)
        {
            // Does not load the file; PropertyValue or PropertyReset must have run first, or this
            // throws.
            string sPropertyTmp = sProperty.ToLower();
            if (htProperties.Count == 0)
            {
                Logger.log(1,"Error: CALLABEXProperties propertyExists null hashtable");
                throw new CustomException("CALLABEXProperties propertyExists");
            }
            if (htProperties.Contains(sPropertyTmp))
                return true;
            return false;
        }

        /// <summary>
        /// Check if the current property indicates the parameters have been all read in
        /// </summary>
        /// <param name="sAdapter">the adapter name</param>
        /// <param name="iProperty">the property number being tested</param>
        /// <returns>
        /// true iff the adapter is in add mode and there are no more extracts parameters to be processed
        /// </returns>

        public static bool PropertyLastAdd(string sAdapter, int iProperty)
        {
            Logger.log(3, "CALLABEXProperties propertyLastAdd " + sAdapter+iProperty);
            if (htProperties.Count == 0)
            {
                Logger.log(1, "Error: CALLABEXProperties PropertyLastAdd null hashtable");
                throw new CustomException("CALLABEXProperties PropertyLastAdd");
            }
            bool bRetVal = true;
            int iCount = iProperty + 1;
            int iNumResources = iProperty;

            // Find out how many Resource properties (instances) exist

            while (PropertyExists(sAdapter + "Resource" + iCount))
            {
                if (htProperties[sAdapter + "Resource" + iCount].ToString().Length > 0)
                {
                    iNumResources = iCount;
                    break;
                }
                iCount++;
            }
            Logger.log(3, "CALLABEXProperties PropertyLastAdd Adapter has " + iNumResources + " instances");


            string sResource = sAdapter + "Resource" + Convert.ToString(iCount +1);
            // Runs exactly once when a later non-empty resource was found, and not at all
            // otherwise.
            for (int i = iCount; i <= iNumResources; i++)
            {
                   sResource = sAdapter + "Resource" + Convert.ToString(i);
                    // Tests the next slot, Resource for iProperty+1, not i.
                    if (htProperties.Contains(sAdapter + "Resource" + Convert.ToString(iProperty +1)))
                    {
                        string sNextMode= sAdapter + "extractmode" + Convert.ToString(iProperty  +1);
                        string sMode = sAdapter + "extractmode" + Convert.ToString(iProperty);


                        // A next mode of single gives true; otherwise the result is false only
                        // when this mode is add. Without a next mode, add gives false, single
                        // gives true, and anything else false. Adapter X, iProperty 1, XResource2
                        // set, Xextractmode1=add and no Xextractmode2 gives false.
                        if (htProperties.Contains(sNextMode))
                        {
                            if (htProperties[sNextMode].ToString().Equals("single", StringComparison.OrdinalIgnoreCase))
                            {
                                bRetVal = true; //Next is single I am the last add
                                Logger.log(3, "CALLABEXProperties PropertyLastAdd " + sMode + " True. Next extract single. This extract " + htProperties[sMode]);
                            }
                            else
                            {
                                // The extractmode for iProperty must exist whenever this is
                                // reached, as in the branch below; if it is missing, the indexer
                                // yields null and ToString throws.
                                if (htProperties[sMode].ToString().Equals("add", StringComparison.OrdinalIgnoreCase))  //both are add
                                {
                                    bRetVal = false;
                                    Logger.log(3, "CALLABEXProperties PropertyLastAdd " + sMode + " False. Next extract add. This extract " + htProperties[sMode]);
                                }
                                else //default is add
                                {
                                    bRetVal = true; //if next is bad, I am last add
                                    Logger.log(3, "CALLABEXProperties PropertyLastAdd " + sMode + " True. Next extract add. This extract " + htProperties[sMode]);
                                }
                            }
                        }
                        else
                        {
                            if (htProperties[sMode].ToString().Equals("add", StringComparison.OrdinalIgnoreCase))
                            {
                                bRetVal = false;
                                Logger.log(3, "CALLABEXProperties PropertyLastAdd " + sMode + " False. This extract add. Next extract will default to add");
                            }
                            else
                            {
                                if (htProperties[sMode].ToString().Equals("single", StringComparison.OrdinalIgnoreCase))
                                {
                                    bRetVal = true;
                                    Logger.log(3, "CALLABEXProperties PropertyLastAdd " + sMode + " True. This extract single. Next extract either add or will default to single");
                                }
                                else
                                {
                                    bRetVal = false;
                                    Logger.log(3, "CALLABEXProperties PropertyLastAdd " + sMode + " True. This extract undefined");
                                }
                            }
                        }
                        break;
                    }
            }

            return bRetVal;
        }


    }
}
