/*
 * Static HTTP helpers for the update and activation services. Hosts come from appSettings, with a
 * built-in fallback only for the update host; SendRequest does a blocking GET and returns the
 * URL-decoded UTF-8 body, and the software, firmware and activation calls build their query
 * strings around it and turn the text into an UpdateResponse or ActivateResponse. The activation
 * call also sends an id derived from the current Windows user's SID.
 */
using System;
using System.IO;
using System.Text;
using System.Configuration;
using System.Net;
using System.Web;
using System.DirectoryServices;
using Calvirel.Hammer.Utils;
namespace Calvirel.Hammer.UpdateProgram
{
    public class Request
    {
        static string SOFTWAREURL = "http://update.example/";

        /// <summary>
        /// An absent or empty update_host setting falls back to SOFTWAREURL; the activate and store
        /// getters return null when their setting is unset.
        /// </summary>
        private static string GetUpdateHost()
        {
            string result = ConfigurationManager.AppSettings.Get("update_host");
            if (result != null && result.Length > 0)
            {
                return result;
            }

            return SOFTWAREURL;
        }

        public static string GetActivateHost()
        {
            string result = ConfigurationManager.AppSettings.Get("activate_host");
            return result;
        }        
        
        public static string GetStoreUrl()
        {
            return ConfigurationManager.AppSettings.Get("store_host");
        }
        
        /// <summary>
        /// The timeout is in milliseconds; proxy credentials are set only when a user name is given
        /// and a proxy exists. Exceptions from GetResponse, such as WebException for error
        /// statuses, reach the caller.
        /// </summary>
        public static HttpWebResponse SendHttpWebRequest(string url,int timeout,string username,string password)
        {
            HttpWebRequest hreq = WebRequest.Create(url) as HttpWebRequest;
            hreq.Timeout = timeout;
            if (!string.IsNullOrEmpty(username) && hreq.Proxy != null)
            {
                hreq.Proxy.Credentials = new NetworkCredential(username, password);
            }
            return hreq.GetResponse() as HttpWebResponse;
        }
        
        /// <summary>
        /// The response is closed even if reading fails, but request errors propagate. Decoding
        /// afterwards turns percent-escapes and plus signs in the body into plain characters.
        /// </summary>
        static string SendRequest(string url,int timeout,string username,string password)
        {
            HttpWebResponse resp = SendHttpWebRequest(url,timeout,username,password);
            string rp;
            try
            {
                Stream stream = resp.GetResponseStream();
                StreamReader sr = new StreamReader(stream, Encoding.UTF8);
                rp = sr.ReadToEnd();
                sr.Close();
                stream.Close();
            }
            finally
            {
                resp.Close();
            }
            rp = HttpUtility.UrlDecode(rp);
            return rp;
        }

        /// <summary>
        /// An empty body gives null, which Update handles like a reply without version or URL.
        /// </summary>
        public static UpdateResponse SendSoftwareUpdateRequest(string currentVersion,
            string username, string password)
        {            
            string urlTemplate = GetUpdateHost();
            string url = string.Format("{0}?Version={1}&PID=N6891", urlTemplate, currentVersion);                                                         
            string response = SendRequest(url,8000,username,password);
            UpdateResponse ur = null;
            if (!string.IsNullOrEmpty(response))
            {
                ur = UpdateResponse.Parse(response);
            }
            return ur;            
        }
        
        /// <summary>
        /// The body goes to Parse even when empty; Parse then returns null.
        /// </summary>
        public static UpdateResponse SendFirmwareUpdateRequest(string currentVersion,
            string username, string password)
        {
            string urlTemplate = GetUpdateHost();
            string url = string.Format("{0}?type=FirmwareUpdate&CurrentVersion={1}", 
                urlTemplate, currentVersion);            
            string response = SendRequest(url,8000,username,password);            
            return UpdateResponse.Parse(response);
        }
        
        /// <summary>
        /// The reply must be a bare integer cast to ActivateResponse: non-numeric text leaves
        /// Error, and an integer other than 1, 0 or -1 is returned unchanged as an unnamed value.
        /// Network errors from SendRequest are not caught here.
        /// </summary>
        public static ActivateResponse SendActivationRequest(string serialNumber, 
            string username, string password)
        {
            string uid = GetSid();
            string urlTemplate = GetActivateHost();
            string url = string.Format("{0}/fpconnect?st=1000&e=dsscmsactivate&s={1}&i={2}&em=",
                urlTemplate,                
                serialNumber,
                uid);
            ActivateResponse r = ActivateResponse.Error;            
            string response = SendRequest(url,5000,username,password);
            try
            {
                r = (ActivateResponse)int.Parse(response);
            }
            catch (Exception ex)
            {}
            
            return r;
        }        
        
        /// <summary>
        /// Uses a one-second timeout and no credentials; true only for status 200, and any
        /// exception, including an unset host, gives false.
        /// </summary>
        public static bool ContactActivationHost()
        {
            try
            {
                string url = GetActivateHost();
                using (HttpWebResponse response = SendHttpWebRequest(url,1000,"",""))
                {
                    if (response.StatusCode == HttpStatusCode.OK){  
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {            
            }
			
            return false;
        }
        
        /// <summary>
        /// Drops the SID string's last part and joins the three before it, e.g.
        /// S-1-5-21-111-222-333-1001 gives 111-222-333. Any failure, a missing SID, or too few
        /// dash-separated parts gives -1.
        /// </summary>
        private static string GetSid()
        {
            try
            {                
               string machine = Environment.MachineName;
               string user = Environment.UserName;
               string ldapPath = "WinNT://" + machine + "/" + user;
               DirectoryEntry adUser = new DirectoryEntry(ldapPath);
               PropertyCollection pc = adUser.Properties;
               object sidObj = pc["objectSid"].Value;                       
               if (sidObj != null)
               {
                    string sid = ConvertByteToStringSid((byte[])sidObj);
                    string strEnd = GetSubIDFromEnd(ref sid);
                    string id1 = GetSubIDFromEnd(ref sid);
                    string id2 = GetSubIDFromEnd(ref sid);
                    string id3 = GetSubIDFromEnd(ref sid);
                    if (id3.Length > 0 && id2.Length > 0 && id1.Length > 0)
                    {
                        return  id3 + "-" + id2 + "-" + id1;
                    }
               }
            }
            catch (Exception ex)
            { 
            }
            
            return "-1";
        }
        
        /// <summary>
        /// Removes and returns the text after the last dash, e.g. S-1-5 yields 5 and leaves S-1;
        /// with no dash it returns empty and leaves sid unchanged.
        /// </summary>
        private static string GetSubIDFromEnd(ref string sid)
        {
            
            string id = "";
            int p1 = sid.LastIndexOf("-");
            if (p1 != -1)
            {
                id = sid.Substring(p1 + 1, sid.Length - p1 - 1);
                sid = sid.Substring(0, p1);
            }
            return id;
        }

        /// <summary>
        /// Reads byte 0 as the revision, byte 7 as the sub-authority count and then one
        /// little-endian 32-bit value per sub-authority from offset 8; an array too short for these
        /// reads yields an empty string.
        /// </summary>
        private static string ConvertByteToStringSid(Byte[] sidBytes)
        {

            StringBuilder strSid = new StringBuilder();

            strSid.Append("S-");            
            try
            {

                // Add SID revision
                strSid.Append(sidBytes[0].ToString());

                // Next six bytes are SID authority value
                if (sidBytes[6] != 0 || sidBytes[5] != 0)
                {
                    string strAuth = String.Format("0x{0:2x}{1:2x}{2:2x}{3:2x}{4:2x}{5:2x}",
                            (Int16)sidBytes[1], (Int16)sidBytes[2], (Int16)sidBytes[3],
                            (Int16)sidBytes[4], (Int16)sidBytes[5], (Int16)sidBytes[6]);
                    strSid.Append("-");
                    strSid.Append(strAuth);
                }
                else
                {
                    Int64 iVal = (Int32)(sidBytes[1]) + (Int32)(sidBytes[2] << 8) +
                                    (Int32)(sidBytes[3] << 16) + (Int32)(sidBytes[4] << 24);
                    strSid.Append("-");
                    strSid.Append(iVal.ToString());
                }

                // Get sub authority count...
                int iSubCount = Convert.ToInt32(sidBytes[7]);
                int idxAuth = 0;
                for (int i = 0; i < iSubCount; i++)
                {
                    idxAuth = 8 + i * 4;
                    UInt32 iSubAuth = BitConverter.ToUInt32(sidBytes, idxAuth);
                    strSid.Append("-");
                    strSid.Append(iSubAuth.ToString());
                }

            }
            catch (Exception ex)
            {                
                return "";
            }
            return strSid.ToString();
        }
        
        /// <summary>
        /// True only for a WebException carrying an HTTP response with status 407 Proxy
        /// Authentication Required; null, responseless or other statuses give false.
        /// </summary>
        public static bool RequireProxyAuthentication(WebException e)
        {            
            if (e != null)
            {
                HttpWebResponse resp = e.Response as HttpWebResponse;
                if (resp != null)
                {
                    if (resp.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        return true;
                    }
                }
            }
            
            return false;            
        }
    }    
}
