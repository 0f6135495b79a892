using System.IO;
using System.Net;
using Xunit;

namespace Calvirel.Hammer.UpdateProgram.Tests
{
    /// Request's calls against the stand-in server that App.config names.
    [Collection("Server")]
    public class RequestTests
    {
        private StandInServer m_server;

        public RequestTests(StandInServer server)
        {
            m_server = server;
        }

        [Fact]
        public void FirmwareUpdateIsOfferedOnlyWhenNewer()
        {
            // The server reads version 2.1 from this name. It offers the file to 2.0 because 2.1
            // is greater, and gives "Not Available" to 2.1 because the version is not greater.
            File.WriteAllText(Path.Combine(m_server.Folder, "firmware2.1.bin"), "firmware");

            UpdateResponse offered = Request.SendFirmwareUpdateRequest("2.0", null, null);
            Assert.True(offered.Available);
            Assert.Equal("2.1", offered.Version);
            Assert.Equal(StandInServer.PREFIX + "files/firmware2.1.bin", offered.Url);

            UpdateResponse none = Request.SendFirmwareUpdateRequest("2.1", null, null);
            Assert.False(none.Available);
        }

        [Fact]
        public void ActivationIsRefusedByTheLicenceServerStandIn()
        {
            // Each of three calls in a row must answer true.
            for (int i = 0; i < 3; i++)
            {
                Assert.True(Request.ContactActivationHost());
            }
            // The server stub answers "0" on fpconnect, and the test expects
            // ActivateResponse.Fail.
            Assert.Equal(ActivateResponse.Fail, Request.SendActivationRequest("ABC-123", null, null));
        }

        [Fact]
        public void ProxyAuthenticationIsRequiredOnlyFor407()
        {
            string prefix = "http://127.0.0.1:" + StandInServer.FreePort() + "/";
            HttpListener proxy = new HttpListener();
            proxy.Prefixes.Add(prefix);
            proxy.Start();
            // Answer407 serves only the first request.
            proxy.BeginGetContext(Answer407, proxy);

            // The 407 comes from a server asked directly, and that alone is enough for
            // RequireProxyAuthentication to answer true.
            WebException proxyError = Assert.Throws<WebException>(() => Request.SendHttpWebRequest(prefix, 5000, null, null));
            Assert.True(Request.RequireProxyAuthentication(proxyError));
            proxy.Close();

            WebException otherError = Assert.Throws<WebException>(
                () => Request.SendHttpWebRequest(StandInServer.PREFIX + "files/missing", 5000, null, null));
            Assert.False(Request.RequireProxyAuthentication(otherError));
        }

        [Fact]
        public void ProxyGetsTheSuppliedCredentials()
        {
            string prefix = "http://127.0.0.1:" + StandInServer.FreePort() + "/";
            HttpListener proxy = new HttpListener();
            proxy.Prefixes.Add(prefix.Replace("127.0.0.1", "*"));
            proxy.Start();
            proxy.BeginGetContext(AnswerAsProxy, proxy);
            // DefaultWebProxy is process-wide, so it is restored in finally and later tests do not
            // go through the closed listener.
            IWebProxy systemProxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy(prefix);
            try
            {
                // update.test is never contacted directly. The request goes to the listener, which
                // answers OK only once the credentials arrive.
                using (HttpWebResponse response = Request.SendHttpWebRequest("http://update.test/", 5000, "user", "secret"))
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = systemProxy;
                proxy.Close();
            }
        }

        /// Answers 407 until the request carries user:secret.
        private static void AnswerAsProxy(System.IAsyncResult result)
        {
            HttpListener proxy = (HttpListener)result.AsyncState;
            HttpListenerContext context = proxy.EndGetContext(result);
            // A request without the expected Basic header gets a 407 with a challenge, and the
            // listener re-arms for the retry. A request with the header gets the default 200 and
            // is the last one served.
            if (context.Request.Headers["Proxy-Authorization"] != "Basic " + System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("user:secret")))
            {
                context.Response.StatusCode = 407;
                context.Response.AddHeader("Proxy-Authenticate", "Basic realm=\"proxy\"");
                proxy.BeginGetContext(AnswerAsProxy, proxy);
            }
            context.Response.Close();
        }

        private static void Answer407(System.IAsyncResult result)
        {
            HttpListenerContext context = ((HttpListener)result.AsyncState).EndGetContext(result);
            context.Response.StatusCode = 407;
            context.Response.Close();
        }
    }
}
