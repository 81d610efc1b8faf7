/*
 * Reads proxy settings from a property file and prepares the proxy used by later web requests.
 * Init takes one of two paths: with a user name set, it attaches explicit or default credentials
 * to the default proxy for a test URL and sends a request through it; with no user name but a
 * bypass pattern, it builds a WebProxy with that pattern and may install it as the process-wide
 * default. Init logs its errors instead of throwing them. Authenticate sends one request through
 * the proxy with default credentials, and its errors reach the caller.
 */
using System;
using System.Net;

namespace CALLABEX
{
    public class ProxyLibrary
    {
        /// <summary>
        /// Missing properties come back as empty strings, so the Length checks below pick the
        /// branch; ProxyURL only decides which proxy applies.
        /// </summary>
        public static void Init(string sPropertyFile)
        {
            string sUserName = CALLABEXProperties.PropertyValue(sPropertyFile, "ProxyUserName", "");
            string sPasswd = CALLABEXProperties.PropertyValue(sPropertyFile, "ProxyPasswd", "");
            string sDomain = CALLABEXProperties.PropertyValue(sPropertyFile, "ProxyDomain", "");
            string sBypass = CALLABEXProperties.PropertyValue(sPropertyFile, "ProxyBypass", "");
            string sURL = CALLABEXProperties.PropertyValue(sPropertyFile, "ProxyURL","https://google.com");

            try
            {
                // Create a request to get the proxy setting
                HttpWebRequest testRequest = (HttpWebRequest)WebRequest.Create(sURL);
                IWebProxy wpProxy;
                // Get the proxy

                if (sUserName.Length > 0)
                {
                    wpProxy = testRequest.Proxy;
                    Logger.log(2,"Proxy Initialize Using: " + wpProxy.GetProxy(testRequest.RequestUri));
                    if (wpProxy != null)
                    {
                        if (sPasswd.Length > 0)
                        {
                            Logger.log(2, "ProxyLibrary Init using credential " + sUserName + " with passwd in " + sPasswd);
                            // The stored value is passed through GetPasswd before it becomes the
                            // password.
                            wpProxy.Credentials = new NetworkCredential(sUserName, CALLABEXProperties.GetPasswd(sPasswd));
                        }
                        else
                        {
                            Logger.log(2,"ProxyLibrary Init using default credentials"); 
                            testRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        }
                        // Sending the request makes the proxy exchange happen now; closing the
                        // response at once releases the connection.
                        WebResponse testResponse = testRequest.GetResponse();
                        Logger.log(2,"ProxyLibrary Init got response ");
                        testResponse.Close();
                    }
                }
                else
                {
                    if (sBypass.Length > 0)
                    {
                        // The pattern goes in as one element, so the whole value is a single
                        // bypass regular expression.
                        string[] bypass = { sBypass };
                        Logger.log(2, "Proxy Init parameter is null; no proxy will be used for " + sBypass);
                        // Passing true also bypasses the proxy for local addresses.
                        wpProxy = new WebProxy(testRequest.Proxy.GetProxy(testRequest.RequestUri),true,bypass);
                        Logger.log(2,"Proxy Initialize proxy will be bypassed for "+testRequest.RequestUri.ToString() +" "+wpProxy.IsBypassed (testRequest.RequestUri));
                        // Later requests use it; with no proxy for the URL there is nothing to bypass.
                        if (!testRequest.Proxy.IsBypassed(testRequest.RequestUri)) WebRequest.DefaultWebProxy = wpProxy;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including the test request, ends here, so the caller continues with
                // whatever proxy state was already set.
                Logger.log(1,"Error: Proxy Init "+e.Message);
                Logger.log(2, e.StackTrace);
                if (e.InnerException != null)
                    Logger.log(2, e.InnerException.ToString());
            }
        }

        public static void Authenticate(string sURL)
        {
            HttpWebRequest testRequest = (HttpWebRequest)WebRequest.Create(sURL);
            IWebProxy wpProxy;
            {
                wpProxy = testRequest.Proxy;
                Logger.log(4,"ProxyLibrary Authenticate "+ "Using " + wpProxy.GetProxy(testRequest.RequestUri));
                if (wpProxy != null)
                {
                    testRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    // Unlike Init, nothing catches a failure here.
                    WebResponse testResponse = testRequest.GetResponse();
                    Logger.log(4, "ProxyLibrary Authenticate got response");
                    testResponse.Close();
                }
            }
        }
    }
}
