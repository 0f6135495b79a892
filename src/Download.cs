/*
 * Downloads one URL into a local file. Start runs DownloadFile on its own thread, which opens the
 * file, begins the asynchronous response request and blocks on m_done; ResponseCallback and
 * ReadCallBack then continue on callback threads, sharing one RequestState with the buffer, both
 * streams and the byte counts. The chain ends by setting m_done, either after a complete read or
 * through RaiseDownloadError, which cleans up and raises DownloadError.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Runtime.CompilerServices;
using Calvirel.Hammer.Utils;

namespace Calvirel.Hammer.UpdateProgram
{
    /// <summary>
    /// The rate is the average in KB per second since the response arrived, and stays 0 for the
    /// first two seconds.
    /// </summary>
    public delegate void DownloadProgressEventHandler(object sender, long receviedBytes, long totalBytes, double rate);
    public delegate void DownloadErrorEventHandler(object sender, Exception ex);
    
    public class Download
    {
        public event DownloadProgressEventHandler DownloadProgress;
        public event DownloadErrorEventHandler DownloadError;

        private string m_downloadUrl;
        private string m_destFile;
        /// <summary>
        /// Stays alive blocked on m_done while the callbacks work; RaiseDownloadError raises
        /// DownloadError only while this thread is alive.
        /// </summary>
        private Thread m_thread;
        /// <summary>
        /// Releases the blocked download thread once the transfer ends in any way.
        /// </summary>
        private ManualResetEvent m_done;
        
        private bool m_setConnectionLimit; // default is false
        
        public Download(string downloadUrl, string destFile, bool setConnectionLimit)
        {
            m_downloadUrl = downloadUrl;
            m_destFile = destFile;
            m_setConnectionLimit = setConnectionLimit;
            m_done = new ManualResetEvent(false);
        }

        public string DownloadUrl
        {
            get { return m_downloadUrl; }
        }

        public string DestinationFile
        {
            get { return m_destFile; }
        }

        public void Start()
        {
            m_thread = new Thread(DownloadFile);
            m_thread.Start();
        }

        /// <summary>
        /// Aborts the blocked download thread, whose abort handler runs the error cleanup, then
        /// clears m_thread and sets m_done. Does nothing without a live thread; failures are only
        /// logged.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (m_thread != null && m_thread.IsAlive)
                {
                    m_thread.Abort();
                    m_thread = null;
                    m_done.Set();
                }
            }
            catch (Exception ex)
            {
                Trace.Warning("Download - Error in stopping the download thread, url={0}, error={1}",
                    m_downloadUrl, ex.Message);
            }
        }
        
        /// <summary>
        /// Closes both streams, each in its own try so a failing response close still lets the file
        /// close, then deletes the destination file so an interrupted download leaves no partial
        /// file. Errors are swallowed.
        /// </summary>
        private void CleanUp(RequestState requestState)
        {
            if (requestState != null)
            {
                try
                {
                    if (requestState.FromStream != null)
                    {
                        requestState.FromStream.Close();
                    }                    
                }
                catch (Exception ex) 
                {
                }

                try
                {
                    if (requestState.ToStream != null)
                    {
                        requestState.ToStream.Close();
                    }

                    if (File.Exists(m_destFile))
                    {
                        File.Delete(m_destFile);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
        
        /// <summary>
        /// Shared error path of the thread and both callbacks: cleans up, raises DownloadError only
        /// while the download thread is alive, so not after Stop has cleared it, and sets m_done to
        /// end DownloadFile's wait.
        /// </summary>
        private void RaiseDownloadError(RequestState requestState, Exception ex)
        {
            CleanUp(requestState);

            if (DownloadError != null && m_thread != null && m_thread.IsAlive)
            {
                DownloadError(this, ex);
            }
            
            m_done.Set();
        }

        /// <summary>
        /// Exceptions before or during the wait, including the abort from Stop, go to
        /// RaiseDownloadError; if the failure came before the file was opened, requestState is
        /// still null and nothing is cleaned up.
        /// </summary>
        private void DownloadFile()
        {
            RequestState requestState = null;
            try
            {
                m_done.Reset();
                WebRequest req = WebRequest.Create(m_downloadUrl);
                
                // The default value is 100 seconds
                // When download big attachments, sometimes the timeout error happens,
                // so change the value to -1, which indicates an infinite time-out.
                req.Timeout = -1;

                if (m_setConnectionLimit)
                {
                    HttpWebRequest hreq = req as HttpWebRequest;
                    if (hreq != null && hreq.ServicePoint != null)
                    {
                        hreq.ServicePoint.ConnectionLimit = 30;
                    }
                }

                // FileMode.Create truncates any earlier file of the same name.
                FileStream outputFile = new FileStream(m_destFile, FileMode.Create, FileAccess.Write);
                requestState = new RequestState(req, outputFile);
                
                // after call this async method, the download thread will be quit,
                // so block it until the response is received or an error happens.

                req.BeginGetResponse(ResponseCallback, requestState);
                m_done.WaitOne();
            }
            catch (ThreadAbortException ex)
            {
                Trace.Warning("Download - Download thread abort, url={0}, error={1}", m_downloadUrl, ex.Message);
                RaiseDownloadError(requestState, ex);
            }
            catch (Exception ex)
            {
                RaiseDownloadError(requestState, ex);
            }
        }

        /// <summary>
        /// Ends the response request, keeps Content-Length (-1 when the server sends none) and the
        /// start time for the rate, then starts the first read. Error statuses surface here as
        /// exceptions and go to RaiseDownloadError.
        /// </summary>
        private void ResponseCallback(IAsyncResult ar)
        {
            // get the RequestState
            RequestState requestState = (RequestState)ar.AsyncState;
            WebRequest webRequest = requestState.WebReq;
            try
            {
                WebResponse webresponse = webRequest.EndGetResponse(ar);
                requestState.TotalBytes = webresponse.ContentLength;
                requestState.StartTime = DateTime.Now;

                // Begin loading the Data
                Stream responseStream = webresponse.GetResponseStream();
                requestState.FromStream = responseStream;

                responseStream.BeginRead(requestState.DataBuffer, 0, RequestState.BUFFER_SIZE,
                    ReadCallBack, requestState);
            }
            catch (Exception ex)
            {
                RaiseDownloadError(requestState, ex);
            }
        }

        #region read the response
        /// <summary>
        /// Each call ends one read, writes and flushes the chunk, reports progress and starts the
        /// next read; a zero-byte read means the response stream is finished.
        /// </summary>
        private void ReadCallBack(IAsyncResult asyncResult)
        {
            RequestState myRequestState = (RequestState)asyncResult.AsyncState;
            
            Stream responseStream = myRequestState.FromStream;
            try
            {                
                int bytesNumber = responseStream.EndRead(asyncResult);
                if (bytesNumber > 0)
                {                                    
                    try
                    {
                        myRequestState.ToStream.Write(myRequestState.DataBuffer, 0, bytesNumber);
                        myRequestState.ToStream.Flush();
                        myRequestState.ReceviedBytes += bytesNumber;
                        TimeSpan useTime = DateTime.Now - myRequestState.StartTime;
                        double rate = 0.0;
                        
                        // Example: 512000 bytes after 4 s gives 512000 / 1024 / 4 = 125 KB/s;
                        // before two seconds the rate is reported as 0.
                        if (useTime.TotalSeconds > 2)
                        {
                            rate = Convert.ToDouble(myRequestState.ReceviedBytes) / 1024 / useTime.TotalSeconds;
                        }                                                        
                        
                        // Reaching the expected total closes the file before the last progress
                        // event, so it is complete when that event fires; the end branch then
                        // skips the already closed stream.
                        if (myRequestState.ReceviedBytes == myRequestState.TotalBytes)
                        {
                            myRequestState.ToStream.Close();
                            myRequestState.ToStream = null;
                        }

                        if (DownloadProgress != null)
                        { 
                            DownloadProgress(this, myRequestState.ReceviedBytes, myRequestState.TotalBytes, rate);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Returning stops the read loop, since CleanUp has already closed the
                        // response stream.
                        RaiseDownloadError(myRequestState, ex);
                        return;
                    }

                    responseStream.BeginRead(myRequestState.DataBuffer, 0,RequestState.BUFFER_SIZE, ReadCallBack, myRequestState);
                }
                else
                {
                    responseStream.Close();
                    if (myRequestState.ToStream != null)
                    {
                        myRequestState.ToStream.Close();
                        myRequestState.ToStream = null;
                    }
                    
                    
                    // Fewer bytes than Content-Length means the connection ended early; with an
                    // unknown length of -1 this test is false and whatever arrived counts as
                    // complete.
                    if (myRequestState.ReceviedBytes < myRequestState.TotalBytes)
                    {
                        RaiseDownloadError(myRequestState,
                            new Exception("cannot receive the whole file, show internet access problem"));
                    }
                    else
                    {
                        m_done.Set();                        
                    }
                }
            }
            catch (Exception ex)
            {
                // EndRead or BeginRead failures are reported only while the download thread is
                // alive, so after Stop they are ignored.
                if (m_thread != null && m_thread.IsAlive)
                {
                    RaiseDownloadError(myRequestState, ex);
                }
            }
        }
        #endregion
    }
}
