/*
 * Emulates a browser-style XMLHttpRequest for script callers over COM, built on HttpWebRequest. A
 * caller first calls open, which builds the request and moves readyState to 1. The caller may then
 * add headers and calls send, which runs ReqWork either on the calling thread or on the thread
 * pool. ReqWork moves the state to 2, sends any body, reads the response through ReadResponse,
 * sets state 4 and fires the stored script callbacks. Cookies pass both ways between each request
 * and Session.Instance, always under a lock on Session.Instance.Cookies.SyncRoot. The callbacks
 * are dropped after each finished request unless a callback has reopened the object.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;

using LeafComService;
namespace Leaf.WebClient {
    /// <summary>
    /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class XMLHttpRequest : Marshaler, IXMLHttpRequest, IDisposable {

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.readyState
        /// </summary>
        internal enum ReadyState : int {
            UNINITIALIZED = 0,
            LOADING = 1,
            LOADED = 2,
            INTERACTIVE = 3,
            COMPLETED = 4
        }

        /// <summary>
        /// Shared object handed out by Instance(); it is created on the first call and reused after
        /// that.
        /// </summary>
        private static XMLHttpRequest instance;

        /// <summary>
        /// Request built by open and run by ReqWork. It is null before open and after a request
        /// finishes or Dispose runs. ReqWork compares it with its own captured copy to detect that
        /// a callback has reopened the object.
        /// </summary>
        private HttpWebRequest request;
        /// <summary>
        /// Each handler field wraps one script callback object. The matching property creates the
        /// wrapper on first assignment, and ReqWork's finally block disposes and clears all of them
        /// once the request it ran for is still the current one.
        /// </summary>
        private ExtendedReadyNasServiceDelegate m_onreadystatechange;
        private ExtendedReadyNasServiceDelegate m_ontimeout;
        private ExtendedReadyNasServiceDelegate m_onprogress;
        private ExtendedReadyNasServiceDelegate m_onload;
        private ExtendedReadyNasServiceDelegate m_onerror;
        private ExtendedReadyNasServiceDelegate m_onabort;
        /// <summary>
        /// Response state filled by ReadResponse, or taken from the error response in ReqWork. open
        /// resets these fields so that a reused object does not report the previous response.
        /// </summary>
        private WebHeaderCollection m_allresponseheaders;
        private int m_statuscode;
        private string m_statustext;
        private string m_responseText;
        /// <summary>
        /// Holds a ReadyState value as an int; the getters for status, text and headers check it
        /// before they return anything.
        /// </summary>
        private int m_readyState;
        /// <summary>
        /// Set by open from its async argument; when it is false, send blocks until the response
        /// has been read and every callback has run.
        /// </summary>
        private Boolean m_isAsync = true;
        private Boolean m_withCredentials = false;

        public XMLHttpRequest() {
        }
        /// <summary>
        /// The finalizer runs Dispose, which aborts any request still held and drops the callbacks.
        /// </summary>
        ~XMLHttpRequest() {
            this.Dispose();
        }

        /// <summary>
        /// Creates the shared object on the first call and returns the same object on every later
        /// call.
        /// </summary>
        public static XMLHttpRequest Instance() {
            if (instance == null)
                instance = new XMLHttpRequest();
            return instance;
        }

        public WeakReference constructor() {
            // Before it creates a fresh object, this calls the Win32API helper with the current
            // process handle and -1, -1 and then forces a garbage collection. The new object is
            // returned only through a WeakReference, so that reference alone does not keep it
            // alive.
            LeafLite.Model.utils.Win32API.SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
            GC.Collect(100, GCCollectionMode.Forced);
            return new WeakReference(new XMLHttpRequest());
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.onreadystatechange
        /// </summary>
        public object onreadystatechange {
            get {
                // Reads back the stored script object; the result is null until a value has been
                // assigned.
                if(this.m_onreadystatechange != null)
                    return this.m_onreadystatechange.ScriptCallbackObject;
                return null;
            }
            set {
                // The setter creates the wrapper on first use and reuses it afterwards, so
                // assigning null keeps the wrapper and only clears its callback object; the
                // non-null checks in ReqWork still pass after that. The handler properties below
                // follow the same pattern.
                if(this.m_onreadystatechange == null)
                    this.m_onreadystatechange = new ExtendedReadyNasServiceDelegate();
                this.m_onreadystatechange.ScriptCallbackObject = value;
            }
        }


        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.ontimeout
        /// </summary>
        public object ontimeout {
            get {
                if(this.m_ontimeout != null)
                    return this.m_ontimeout.ScriptCallbackObject;
                return null;
            }
            set {
                if(this.m_ontimeout == null)
                    this.m_ontimeout = new ExtendedReadyNasServiceDelegate();
                this.m_ontimeout.ScriptCallbackObject = value;
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.onprogress
        /// </summary>
        public object onprogress {
            get {
                if(this.m_onprogress != null)
                    return this.m_onprogress.ScriptCallbackObject;
                return null;
            }
            set {
                if(this.m_onprogress == null)
                    this.m_onprogress = new ExtendedReadyNasServiceDelegate();
                this.m_onprogress.ScriptCallbackObject = value;
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.onload
        /// </summary>
        public object onload {
            get {
                if(this.m_onload != null)
                    return this.m_onload.ScriptCallbackObject;
                return null;
            }
            set {
                if(this.m_onload == null)
                    this.m_onload = new ExtendedReadyNasServiceDelegate();
                this.m_onload.ScriptCallbackObject = value;
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.onerror
        /// </summary>
        public object onerror {
            get {
                if(this.m_onerror != null)
                    return this.m_onerror.ScriptCallbackObject;
                return null;
            }
            set {
                if(this.m_onerror == null)
                    this.m_onerror = new ExtendedReadyNasServiceDelegate();
                this.m_onerror.ScriptCallbackObject = value;
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.onabort
        /// </summary>
        public object onabort {
            get {
                if(this.m_onabort != null)
                    return this.m_onabort.ScriptCallbackObject;
                return null;
            }
            set {
                if(this.m_onabort == null)
                    this.m_onabort = new ExtendedReadyNasServiceDelegate();
                this.m_onabort.ScriptCallbackObject = value;
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.status
        /// </summary>
        public int status {
            get {
                // Readable only once readyState is 4. In any earlier state, including straight
                // after open, this throws. After a failure that produced no HTTP response, the
                // value stays at the 0 that open set.
                if(this.m_readyState == (int)ReadyState.COMPLETED) {
                    return this.m_statuscode;
                }
                else {
                    throw new InvalidOperationException("Getting response status is forbidden at current ReadyState");
                }
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.statusText
        /// </summary>
        public String statusText {
            get {
                if(this.m_readyState == (int)ReadyState.COMPLETED) {
                    return this.m_statustext;
                }
                else {
                    throw new InvalidOperationException("Getting response status is forbidden at current ReadyState");
                }
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.responseXML
        /// </summary>
        public object responseXML {
            // Returns the raw response text as an object, without any parsing. Both the state
            // error and any other error reach the caller as a generic Exception that wraps the
            // cause.
            get {
                try {
                    if(this.m_readyState == (int)ReadyState.COMPLETED) {
                        return this.m_responseText;
                    }
                    else {
                        throw new InvalidOperationException("Getting response XML is forbidden at current ReadyState");
                    }
                }
                catch(Exception ex) {
                    throw new Exception("Error occurred while retrieving XML response", ex);
                }
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.responseText
        /// </summary>
        public String responseText {
            get {
                try {
                    if(this.m_readyState == (int)ReadyState.COMPLETED) {
                        // An empty body is reported as null rather than as an empty string. A
                        // failed request that never reached ReadResponse also leaves the text
                        // null, because open cleared it.
                        if(!String.IsNullOrEmpty(this.m_responseText))
                            return this.m_responseText;
                        else
                            return null;
                    }
                    else {
                        throw new InvalidOperationException("Getting response text is forbidden at current ReadyState");
                    }
                }
                catch(Exception ex) {
                    throw new Exception("Error occurred while retrieving XML response", ex);
                }
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.responseBody
        /// </summary>
        public Byte[] responseBody {
            get {
                try {
                    if(this.m_readyState == (int)ReadyState.COMPLETED) {
                        // Re-encodes the decoded response text as UTF-8, so the result matches the
                        // received bytes only when the body was UTF-8 text. A null text gives an
                        // empty array.
                        return Encoding.UTF8.GetBytes(this.m_responseText ?? String.Empty);
                    }
                    else {
                        throw new InvalidOperationException("Getting response body is forbidden at current ReadyState");
                    }

                }
                catch(Exception ex) {
                    throw new Exception("Error occurred while retrieving XML response", ex);
                }
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.readyState
        /// </summary>
        public int readyState {
            // Read without any check: 0 before open or after Dispose, 1 after open, 2 while
            // ReqWork runs, and 4 once it has finished, whether it succeeded or failed.
            get { return this.m_readyState; }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest.withCredentials
        /// </summary>
        public bool withCredentials {
            get {
                return m_withCredentials;
            }
            set {
                m_withCredentials = value;
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest/open
        /// </summary>
        public void open(String method, String url, [Optional] Object async, [Optional] Object username, [Optional] Object password) {
            try {
                // The optional async argument is read through the inherited GetBoolean helper; the
                // result decides later whether send blocks.
                this.m_isAsync = this.GetBoolean(async);

                // Configured alternate credentials take precedence. When the ALT_USERNAME setting
                // is non-empty, both the username and the password come from settings and the pair
                // passed by the script is ignored; otherwise both come from the arguments.
                string USERNAME = Properties.Settings.Default.ALT_USERNAME;
                USERNAME = String.IsNullOrEmpty(USERNAME) ? this.GetString(username) : USERNAME;
                string PASSWORD = String.IsNullOrEmpty(Properties.Settings.Default.ALT_USERNAME) ? this.GetString(password) : Properties.Settings.Default.ALT_PASSWORD;
                try {
                    Uri uri = null;
                    // An empty url is accepted only when Session.Instance.Host is set, and in that
                    // case the host alone becomes the URL.
                    if(String.IsNullOrEmpty(url) && String.IsNullOrEmpty(Session.Instance.Host))
                        throw new ArgumentNullException("URL must be specified");

                    // Mono reads a path such as "/a" as an absolute file URI
                    if(!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.IsFile) {
                        url = Session.Instance.Host + url;
                        Uri.TryCreate(url, UriKind.Absolute, out uri);
                    }

                    // Anything that still does not parse as HTTP or HTTPS gets 'http:' put in
                    // front as a last attempt. If that also fails, uri becomes null,
                    // WebRequest.Create throws, and the exception is logged and rethrown below.
                    if(uri == null || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) {
                        Uri.TryCreate(Uri.UriSchemeHttp + ":" + url, UriKind.Absolute, out uri);
                    }

                    // The method is checked case-insensitively against POST, GET, PUT and DELETE,
                    // but it is passed to the request exactly as given. A rejected method throws
                    // before any state changes.
                    if(method == null || (method.ToUpper() != "POST" && method.ToUpper() != "GET" && method.ToUpper() != "PUT" && method.ToUpper() != "DELETE")) {
                        throw new ArgumentOutOfRangeException("Method argument type not defined");
                    }

                    this.request = WebRequest.Create(uri) as HttpWebRequest;
                    // A null Proxy sends the request directly, without any system proxy. The
                    // content type is text/xml until a Content-Type header is set through
                    // setRequestHeader.
                    this.request.Proxy = null;
                    this.request.Method = method;
                    this.request.ContentType = "text/xml";

                    // With no username, the default credentials of the process are offered;
                    // otherwise a NetworkCredential is built from the chosen pair.
                    this.request.Credentials = String.IsNullOrEmpty(USERNAME) ? CredentialCache.DefaultCredentials : new System.Net.NetworkCredential(USERNAME, PASSWORD);
                    this.request.UserAgent = LeafLite.Model.Properties.Settings.Default.USER_AGENT;
                    this.request.AllowAutoRedirect = true;

                    // Each open gets a fresh container seeded with the session's cookies for this
                    // host. They are read under the same lock that ReadResponse takes when it
                    // writes cookies back.
                    this.request.CookieContainer = new CookieContainer();

                    lock(Session.Instance.Cookies.SyncRoot) {
                        this.request.CookieContainer.Add(uri, Session.Instance.GetCookies(uri.Host));
                    }

                    //Update open state
                    this.m_statuscode = 0;
                    this.m_statustext = String.Empty;
                    this.m_responseText = null;
                    this.m_allresponseheaders = null;
                    // The state moves to 1 only after every step above has succeeded, so a failed
                    // open leaves the previous state untouched. Clearing the fields just before
                    // this keeps the status and text of an earlier request on this object from
                    // showing up in the next one.
                    this.m_readyState = (int)ReadyState.LOADING;
                }
                catch(Exception ex) {
                    // Failures are written to the console and then thrown again to the script
                    // caller.
                    LeafLite.Model.utils.Configuration.ToConsole("XMLHttpRequest.Open, Exception: {0}, Stack: {1}", ex.Message, ex.StackTrace);
                    throw ex;
                }
            }
            finally {
                // The optional COM arguments are released in finally, so they are released whether
                // open succeeded or threw.
                this.ReleaseComObject(async);
                this.ReleaseComObject(username);
                this.ReleaseComObject(password);
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest/send
        /// </summary>
        public void send([Optional] Object payload) {
            try {
                // send is valid only after a successful open and before the request has run. A
                // second send for the same open finds state 2 or 4 and throws.
                if(this.m_readyState != (int)ReadyState.LOADING) {
                    throw new InvalidOperationException("Sending a message is not allowed at this ReadyState");
                }

                String send_msg = this.GetString(payload);
                // An empty or missing payload becomes null, so ReqWork writes no request body.
                if(String.IsNullOrEmpty(send_msg))
                    send_msg = null;

                // Synchronous mode runs the whole exchange and every callback before send returns.
                // Asynchronous mode returns at once, and the callbacks then fire on a thread-pool
                // thread.
                if(!this.m_isAsync) {
                    this.ReqWork(send_msg);
                }
                else {
                    ThreadPool.QueueUserWorkItem(this.ReqWork, send_msg);
                }
            }
            finally {
                // The payload is released even when the state check throws.
                this.ReleaseComObject(payload);
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest/abort
        /// </summary>
        public void abort() {
            try {
                // Aborting makes a pending GetRequestStream or GetResponse in ReqWork fail with a
                // WebException whose status is RequestCanceled, and ReqWork routes that to
                // onabort. Errors raised by Abort itself are ignored.
                if(this.request != null) {
                    this.request.Abort();
                }
            }
            catch {
            }
        }

        /// <summary>
        /// https://developer.mozilla.org/en-US/docs/Web/API/XMLHttpRequest/setRequestHeader
        /// </summary>
        public void setRequestHeader(String header, String value) {
            try {
                // Headers can be set only between open and send, while readyState is 1.
                if(this.m_readyState != (int)ReadyState.LOADING) {
                    throw new InvalidOperationException("Setting request headers is not allowed at this ReadyState");
                }

                // Headers that HttpWebRequest controls through properties are mapped to those
                // properties, because the framework rejects adding them to Headers directly. The
                // match is case-sensitive, so 'content-type' falls through to Headers.Add.
                switch(header) {
                    case "Accept" :
                        request.Accept = value;
                        break;
                    case "Connection" :
                        request.Connection = value;
                        break;
                    case "Content-Length":
                        // A non-numeric value, or one outside int range, makes Convert.ToInt32
                        // throw.
                        request.ContentLength = Convert.ToInt32(value);
                        break;
                    case "Content-Type":
                        request.ContentType = value;
                        break;
                    case "Expect" :
                        request.Expect = value;
                        break;
                    // Date and Host are refused outright. Range is refused because it needs
                    // AddRange, which this method does not call.
                    case "Date" :
                    case "Host" :
                        throw new Exception("These headers are set by the system");
                    case "Range" :
                        throw new Exception("This header is set with AddRange");
                    case "Referer" :
                        request.Referer = value;
                        break;
                    case "Transfer-Encoding":
                        request.TransferEncoding = value;
                        break;
                    case "User-Agent":
                        request.UserAgent = value;
                        break;
                    default:
                        request.Headers.Add(header, value);
                        break;
                }
            }
            catch(Exception ex){
                // Every failure, including the state check, reaches the caller as a generic
                // Exception that wraps the original one.
                throw new Exception("Error occurred while setting request headers", ex);
            }
        }

        /// <summary>
        /// Returns the stored headers in the raw form that WebHeaderCollection.ToByteArray
        /// produces, decoded as UTF-8. The call is allowed in states 2 to 4, but during state 2 the
        /// headers are still null from open, so it returns an empty string. Errors are never
        /// thrown: a call in the wrong state goes to onerror and the method returns an empty
        /// string.
        /// </summary>
        public String getAllResponseHeaders() {
            try {
                if(this.m_readyState == (int)ReadyState.INTERACTIVE ||
                    this.m_readyState == (int)ReadyState.LOADED ||
                    this.m_readyState == (int)ReadyState.COMPLETED
                ) {
                    if(this.m_allresponseheaders != null)
                        return System.Text.Encoding.UTF8.GetString(this.m_allresponseheaders.ToByteArray());
                    return String.Empty;
                }
                else {
                    throw new InvalidOperationException("Getting Response Headers forbidden at current ReadyState");
                }
            }
            catch(System.Net.WebException ex) {
                // A WebException is sent by its status to ontimeout, onabort or onerror, the same
                // split that ReqWork uses.
                if(ex.Status == WebExceptionStatus.Timeout) {
                    if(this.m_ontimeout != null)
                        this.m_ontimeout.TriggerEvent(this, ex.Message);
                }
                else if(ex.Status == WebExceptionStatus.RequestCanceled) {
                    if(this.m_onabort != null)
                        this.m_onabort.TriggerEvent(this, ex.Message);
                }
                else {
                    if(this.m_onerror != null)
                        this.m_onerror.TriggerEvent(this, ex.Message);
                }
            }
            catch(Exception ex) {
                if(this.m_onerror != null)
                    this.m_onerror.TriggerEvent(this, ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Looks up one header in the stored collection. WebHeaderCollection.Get returns null for
        /// an absent header, while a state-2 call with no headers stored yet returns an empty
        /// string. Like getAllResponseHeaders, it reports errors to onerror and returns an empty
        /// string instead of throwing.
        /// </summary>
        public String getResponseHeader(String header) {
            try {

                if(this.m_readyState == (int)ReadyState.INTERACTIVE ||
                    this.m_readyState == (int)ReadyState.LOADED ||
                    this.m_readyState == (int)ReadyState.COMPLETED
                ) {
                    if(this.m_allresponseheaders != null)
                        return this.m_allresponseheaders.Get(header);
                    return String.Empty;
                }
                else {
                    throw new InvalidOperationException("Getting Response Headers forbidden at current ReadyState");
                }
            }
            catch(System.Net.WebException ex) {
                if(ex.Status == WebExceptionStatus.Timeout) {
                    if(this.m_ontimeout != null)
                        this.m_ontimeout.TriggerEvent(this, ex.Message);
                }
                else if(ex.Status == WebExceptionStatus.RequestCanceled) {
                    if(this.m_onabort != null)
                        this.m_onabort.TriggerEvent(this, ex.Message);
                }
                else {
                    if(this.m_onerror != null)
                        this.m_onerror.TriggerEvent(this, ex.Message);
                }
            }
            catch(Exception ex) {
                if(this.m_onerror != null)
                    this.m_onerror.TriggerEvent(this, ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Each event type holds a single callback, so adding a second listener replaces the first.
        /// Unknown types are ignored.
        /// </summary>
        public void addEventListener(string type, Object handler) {
            switch(type) {
                case "readystatechange":
                    this.onreadystatechange = handler;
                    break;
                case "timeout":
                    this.ontimeout = handler;
                    break;
                case "load":
                    this.onload = handler;
                    break;
                case "progress":
                    this.onprogress = handler;
                    break;
                case "error":
                    this.onerror = handler;
                    break;
                case "abort":
                    this.onabort = handler;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Clears the callback for the given type whatever handler is passed; the handler argument
        /// is never compared.
        /// </summary>
        public void removeEventListener(string type, Object handler) {
            switch(type) {
                case "readystatechange":
                    this.onreadystatechange = null;
                    break;
                case "timeout":
                    this.ontimeout = null;
                    break;
                case "load":
                    this.onload = null;
                    break;
                case "progress":
                    this.onprogress = null;
                    break;
                case "error":
                    this.onerror = null;
                    break;
                case "abort":
                    this.onabort = null;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Drops the callbacks without disposing their wrappers, resets the state to 0 and the
        /// async mode to its default, then aborts and releases the request. The status code, status
        /// text and headers keep their last values. Each block swallows its own errors, so a
        /// failure in the first block does not stop the abort.
        /// </summary>
        public void Dispose() {
            try {
                this.m_onreadystatechange = null;
                this.m_ontimeout = null;
                this.m_onprogress = null;
                this.m_onload = null;
                this.m_onerror = null;
                this.m_onabort = null;
                this.m_isAsync = true;
                this.m_responseText = null;
                this.m_readyState = (int)ReadyState.UNINITIALIZED;
            }
            catch { }
            try {
                if(this.request != null) {
                    this.request.Abort();
                    this.request = null;
                }
            }
            catch { }
        }


        private void ReqWork(object state) {
            // Captures the request this run belongs to, so the finally block can tell whether a
            // callback reopened the object and replaced it.
            HttpWebRequest sent = this.request;
            try {
                #region WebRequest Send and Receive
                try {
                    // State 2 is set before the body is sent, and no callback is fired for it.
                    this.m_readyState = (int)ReadyState.LOADED;
                    // A non-null payload that is not a string is rejected here and reported
                    // through onerror by the general catch below.
                    if((state as String) == null && state != null) {
                        throw new NotImplementedException("Only string data type implemented now.");
                    }
                    // Only non-GET requests that carry a payload get a body; a GET with a payload
                    // sends nothing.
                    if(request.Method != "GET" && state != null) {
                        using(StreamWriter sw = new StreamWriter(request.GetRequestStream())) {
                            sw.Write(state.ToString());
                            sw.Flush();
                            sw.Close();
                        }
                    }

                    // The body is read fully into memory by ReadResponse before the response is
                    // disposed, which releases the connection.
                    using(HttpWebResponse rs = request.GetResponse() as HttpWebResponse) {
                        ReadResponse(rs);
                    }

                    // State 4 is set before the callbacks so that they can read status and
                    // responseText. readystatechange fires once and then load fires, both with a
                    // null argument.
                    this.m_readyState = (int)ReadyState.COMPLETED;

                    if(this.m_onreadystatechange != null)
                        this.m_onreadystatechange.TriggerEvent(this, null);
                    if(this.m_onload != null)
                        this.m_onload.TriggerEvent(this, null);
                }
                catch(WebException webex) {
                    // HttpWebRequest throws WebException for HTTP error statuses as well as for
                    // network failures. For a 404, the status, description and headers are copied
                    // from webex.Response, responseText stays null and onerror fires. On a timeout
                    // there is no response, so the cast fails inside the empty catch and the
                    // status stays 0.
                    this.m_readyState = (int)ReadyState.COMPLETED;
                    LeafLite.Model.utils.Configuration.ToConsole("XMLHttpRequest.ReqWork, WebException {0}", webex.Message);
                    try {
                        this.m_statuscode = (int)((HttpWebResponse)webex.Response).StatusCode;
                        this.m_statustext = ((HttpWebResponse)webex.Response).StatusDescription;
                        this.m_allresponseheaders = webex.Response.Headers;
                        webex.Response.Close();
                    }
                    catch { }
                    if(webex.Status == System.Net.WebExceptionStatus.Timeout) {
                        if(this.m_ontimeout != null)
                            this.m_ontimeout.TriggerEvent(this, webex.Message);
                    }
                    else if(webex.Status == System.Net.WebExceptionStatus.RequestCanceled) {
                        if(this.m_onabort != null)
                            this.m_onabort.TriggerEvent(this, webex.Message);
                    }
                    else {
                        if(this.m_onerror != null)
                            this.m_onerror.TriggerEvent(this, webex.Message);
                    }
                    // After the handler for the specific failure, readystatechange and load still
                    // fire, both with false as the argument to mark the failure.
                    if(this.m_onreadystatechange != null)
                        this.m_onreadystatechange.TriggerEvent(this, false);
                    if(this.m_onload != null)
                        this.m_onload.TriggerEvent(this, false);
                }
                catch(Exception ex) {
                    // Any other failure, such as a non-string payload, goes to onerror and then to
                    // readystatechange and load with a null argument.
                    this.m_readyState = (int)ReadyState.COMPLETED;
                    LeafLite.Model.utils.Configuration.ToConsole("XMLHttpRequest.ReqWork, Exception {0}", ex.Message);
                    if(this.m_onerror != null) {
                        this.m_onerror.TriggerEvent(this, ex.Message);
                    }
                    if(this.m_onreadystatechange != null)
                        this.m_onreadystatechange.TriggerEvent(this, null);
                    if(this.m_onload != null)
                        this.m_onload.TriggerEvent(this, null);
                }
                #endregion
            }
            finally {
                // A callback that opened this object again keeps the new request and its handlers
                if(this.request == sent) {
                    // Because request is cleared here, a later abort does nothing. The callbacks
                    // are one-shot: a script that reuses this object must assign them again before
                    // its next send.
                    this.request = null;
                    if(this.m_onreadystatechange != null) {
                        this.m_onreadystatechange.Dispose();
                        this.m_onreadystatechange = null;
                    }
                    if(this.m_ontimeout != null) {
                        this.m_ontimeout.Dispose();
                        this.m_ontimeout = null;
                    }
                    if(this.m_onprogress != null) {
                        this.m_onprogress.Dispose();
                        this.m_onprogress = null;
                    }
                    if(this.m_onload != null) {
                        this.m_onload.Dispose();
                        this.m_onload = null;
                    }
                    if(this.m_onerror != null) {
                        this.m_onerror.Dispose();
                        this.m_onerror = null;
                    }
                    if(this.m_onabort != null) {
                        this.m_onabort.Dispose();
                        this.m_onabort = null;
                    }
                }
            }
        }

        private void ReadResponse(HttpWebResponse rs) {
            #region Cookie Handling
            // Merges the cookies the server set, plus whatever the request's container now holds
            // for the request URI, back into the session store, so later requests to that host
            // send them. The lock is the same one that open takes when it reads cookies.
            lock(Session.Instance.Cookies.SyncRoot) {
                Session.Instance.Cookies.Add(rs.Cookies);
                Session.Instance.Cookies.Add(request.CookieContainer.GetCookies(request.RequestUri));
            }
            #endregion

            // Status, description and headers are stored before the body is read, so they are
            // already in place if reading the body throws.
            this.m_statuscode = (int)rs.StatusCode;
            this.m_statustext = rs.StatusDescription;
            this.m_allresponseheaders = rs.Headers;


            // The whole body is read into one string. StreamReader decodes it as UTF-8 unless a
            // byte order mark indicates another encoding.
            using(StreamReader streamResponse = new StreamReader(rs.GetResponseStream())) {
                this.m_responseText = streamResponse.ReadToEnd();
            }

        }
    }
}
