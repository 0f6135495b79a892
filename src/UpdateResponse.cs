/*
 * Turns the update server's reply text into an immutable result. The exact text Not Available, in
 * any case, gives an unavailable result with null version and URL; otherwise the text must be XML
 * whose root element is Update with NewVersion and URL attributes.
 */
using System;
using System.Xml;
using Calvirel.Hammer.Utils;

namespace Calvirel.Hammer.UpdateProgram
{
    public class UpdateResponse
    {
        private string m_version;
        private string m_url;
        private bool m_available; // available for download

        public string Version
        {
            get
            {
                return m_version;
            }
        }

        public string Url
        {
            get
            {
                return m_url;
            }
        }

        public bool Available
        {
            get
            {
                return m_available;
            }
        }

        /// <summary>
        /// Returns null when the root is not Update, and through the catch when the text is not
        /// XML, including empty text, or an attribute is missing; with XmlResolver null no external
        /// resources are fetched while loading.
        /// </summary>
        public static UpdateResponse Parse(string response)
        {            
            try
            {
                UpdateResponse r = null;
                if (string.Compare(response, "Not Available", true) == 0)
                {
                    r = new UpdateResponse(false, null, null);
                }
                else
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(response);
                    XmlNode updateNode = doc.SelectSingleNode("Update");
                    if (updateNode != null)
                    {
                        r = new UpdateResponse(true, updateNode.Attributes["NewVersion"].Value, updateNode.Attributes["URL"].Value);
                    }
                }
                return r;
            }
            catch (Exception ex)
            {
                Trace.UnexpectedError(ex);
                return null;
            }
        }

        private UpdateResponse(bool available, string version, string url)
        {
            m_available = available;
            m_version = version;
            m_url = url;
        }        
    }
}
