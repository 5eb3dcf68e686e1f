// Stand-in for CefSharp (the Chromium browser control), which can't be had here.
// ChromiumWebBrowser is a plain control that fetches its address over HTTP(S), follows
// redirects with one cookie store shared by every instance (kept on disk between runs, as
// Chromium keeps its profile), sets Address to where the load ended and shows that address.
// Only the members that BI_data calls exist.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp
{
    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(string url, int httpStatusCode) { Url = url; HttpStatusCode = httpStatusCode; }
        public string Url { get; private set; }
        /// <summary>0 when no answer came (no network).</summary>
        public int HttpStatusCode { get; private set; }
    }
}

namespace CefSharp.Handler { }
namespace CefSharp.Internals { }

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control
    {
        /// <summary>Where the shared cookies are kept between runs.</summary>
        public static string CookiePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BI_data", "cookies.bin");

        static CookieContainer cookies;
        static readonly object cookieLock = new object();

        bool started;

        /// <summary>As Chromium, the first load starts when the control's window is made.</summary>
        public ChromiumWebBrowser(string address)
        {
            Address = address;
            IsLoading = true;
        }

        public string Address { get; private set; }

        public bool IsLoading { get; private set; }

        /// <summary>Raised on the loading thread when a load has ended.</summary>
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!started) Load(Address);
        }

        public void Load(string url)
        {
            started = true;
            IsLoading = true;
            new Thread(() => Fetch(url)) { IsBackground = true }.Start();
        }

        void Fetch(string url)
        {
            string ended = url;
            int status = 0;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.CookieContainer = Cookies();
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    ended = response.ResponseUri.OriginalString;
                    status = (int)response.StatusCode;
                }
                SaveCookies();
            }
            catch (WebException ex)
            {
                // An error page is still a page that was reached; no answer at all keeps the address.
                if (ex.Response != null)
                {
                    ended = ex.Response.ResponseUri.OriginalString;
                    status = (int)((HttpWebResponse)ex.Response).StatusCode;
                    ex.Response.Close();
                }
            }
            catch (Exception) { }
            Address = ended;
            IsLoading = false;
            if (IsHandleCreated)
            {
                try { BeginInvoke(new Action(Invalidate)); } catch (Exception) { }
            }
            var handler = FrameLoadEnd;
            if (handler != null) handler(this, new FrameLoadEndEventArgs(ended, status));
        }

        static CookieContainer Cookies()
        {
            lock (cookieLock)
            {
                if (cookies == null)
                {
                    try
                    {
                        using (var f = File.OpenRead(CookiePath))
                            cookies = (CookieContainer)new BinaryFormatter().Deserialize(f);
                    }
                    catch (Exception) { cookies = new CookieContainer(); }
                }
                return cookies;
            }
        }

        static void SaveCookies()
        {
            lock (cookieLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CookiePath));
                using (var f = File.Create(CookiePath))
                    new BinaryFormatter().Serialize(f, cookies);
            }
        }

        /// <summary>Forgets every cookie, in memory and on disk (a new profile).</summary>
        public static void ClearCookies()
        {
            lock (cookieLock)
            {
                cookies = new CookieContainer();
                File.Delete(CookiePath);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(Address ?? "", Font, Brushes.Black, 4, 4);
        }
    }
}
