/*
 * Runs an HTTP server under /TvServer/ on a port read from a database setting and maps each
 * request path to a file beneath the StreamTv wwwroot folder. A file that loads as XML is treated
 * as a module descriptor. The plugin registered under its module name returns the stream and MIME
 * type; plugins are loaded from DLLs during Start. Any other file is streamed from disk. Accepting
 * requests and copying streams are chains of Begin/End callbacks, each starting the next step, and
 * completion handlers are posted through an AsyncOperation.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using TvLibrary.Log;
using StreamTv2.PluginsProvider;
using MimeHelper;

namespace StreamTv2
{
    public class SmallWebServer : IDisposable
    {
        #region DELEGATES
        private delegate void Process(ref HttpListenerContext clientContext);
        #endregion

        #region VARIABLES
        private HttpListener listener;
        #endregion

        #region CONSTRUCTOR
        public SmallWebServer()
        {}
        #endregion

        #region APIs
        /// <summary>
        /// The listener starts before plugins load, but requests are taken only once the accept
        /// chain begins after LoadPlugins. If the Plugins folder cannot be listed, LoadPlugins
        /// throws and Start fails with the listener already running.
        /// </summary>
        public void Start(TvControl.IController controller)
        {
            TvDatabase.TvBusinessLayer layer = new TvDatabase.TvBusinessLayer();
            // The setting defaults to "8080". A stored value that is not an integer makes
            // Convert.ToInt32 throw before anything listens.
            int port = Convert.ToInt32(layer.GetSetting("StreamTv.Http.Port", "8080").Value);

            this.listener = new HttpListener();
            // The * host matches any host name, and only paths under /TvServer/ reach this
            // listener.
            this.listener.Prefixes.Add(String.Format("http://*:{0}/TvServer/", port));
            this.listener.Start();

            LoadPlugins(controller);

            // The loop body runs once and starts a single accept chain, which then takes requests
            // one after another.
            for (int i = 0; i < 1; i++)
                SmallWebServer.ProcessClients(this.listener,
                    (svr, exc) =>
                    {
                        // The handler runs only when the chain ends with an exception, such as
                        // EndGetContext failing after Stop closed the listener. It only logs the
                        // reason.
                        if (exc != null)
                        {
                            Log.Debug("StreamTv Http Server Shutdown, reason: {0}", exc.Message);
                        }
                    });
        }

        /// <summary>
        /// Requires a prior Start: with listener still null this throws NullReferenceException.
        /// Closing the listener makes the pending accept callback fail, which ends the accept
        /// chain.
        /// </summary>
        public void Stop()
        {
            this.listener.Stop();
            this.listener.Close();
            this.listener = null;
        }
        #endregion

        #region PROCESSORs
        /// <summary>
        /// Each callback ends the pending accept, classifies and answers the request, starts any
        /// stream copy asynchronously, then begins the next accept. Copies run on their own
        /// callback chains, so a long stream does not hold up later requests.
        /// </summary>
        private static void ProcessClients(HttpListener server, Action<HttpListener, Exception> completed)
        {
            // The AsyncOperation captures the caller's synchronization context, so completed runs
            // through Post on that context, or on a thread-pool thread when there is none.
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
            Action<Exception> done =
                e => {
                    if (completed != null)
                        asyncOp.Post(state =>
                        {
                            completed(server, e);
                        }, null);
                };

            // ac is declared null first because the lambda passes itself to BeginGetContext to
            // keep the chain going.
            AsyncCallback ac = null;
            ac = connectionResult =>
            {
                #region Prepare
                try
                {
                    HttpListenerContext clientContext = server.EndGetContext(connectionResult);
                    if (clientContext != null)
                    {
                        string folders;
                        string fileName;
                        string fileExt;
                        SplitUrl(clientContext.Request.Url, out folders, out fileName, out fileExt);
                        if (fileName == "") fileName = "index.html";

                        string location;
                        // LocationExists also rejects paths that resolve outside wwwroot, so those
                        // get 404 just like missing files.
                        bool exists = LocationExists(folders, fileName, fileExt, out location);

                        if (exists)
                        {
                            #endregion Prepare

                            // readable stays true only while the response is still open. Every
                            // error path sends and closes an error response and clears it, so the
                            // copy step is skipped. Plain files use 4096 bytes; plugins choose
                            // their own size.
                            bool readable = true;
                            int bufferSize = 4096;

                            #region File Handling
                            Stream media = null;
                            IWebService service = null;
                            bool heartbeatrequired = false;

                            RequestDetails details;
                            // Any file that loads as XML is handled as a module descriptor
                            // whatever its extension, and the request's query, host and port are
                            // merged into its details.
                            if (IsValidXml(location, clientContext.Request.QueryString, clientContext.Request.Url.Host, clientContext.Request.Url.Port, out details))
                            {
                                if (GlobalPluginsProvider.Instance.IsRegistered(details.ModuleName))
                                {
                                    #region Try Plugin
                                    try
                                    {
                                        service = (IWebService)GlobalPluginsProvider.Instance.Get(details.ModuleName);
                                        string mime = "unknown/unknown";
                                        // RequestTraceIdentifier serves as the client id in every
                                        // call to the plugin for this request, from Process
                                        // through HeartBeat to ClientDisconnected.
                                        ErrorCode ec = service.Process(clientContext.Request.RequestTraceIdentifier.ToString(), details, out media, out mime);
                                        if (ec != ErrorCode.Successful)
                                        {
                                            if (ec == ErrorCode.NotFound)
                                                HttpResponses.NotFound(ref clientContext);
                                            else
                                                HttpResponses.InternalServerError(ref clientContext);

                                            // The error response is already closed, so nothing
                                            // more is set on it and the plugin is not asked for
                                            // heartbeats or a buffer size.
                                            readable = false;
                                        }
                                        else
                                        {
                                            clientContext.Response.ContentType = mime;
                                            // A plugin answering true gets HeartBeat after each
                                            // write and ClientDisconnected when the copy ends.
                                            // Otherwise the plugin is not told when the client
                                            // goes away.
                                            heartbeatrequired = service.HeatbeatRequired(clientContext.Request.RequestTraceIdentifier.ToString());
                                            bufferSize = service.BufferSize(clientContext.Request.RequestTraceIdentifier.ToString());
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A plugin that throws is logged and answered 500, and the
                                        // accept chain keeps running.
                                        Log.Debug("StreamTv - Plugin fault: {0} - Message: {1} - Stack Trace: {2}", details.ModuleName, ex.Message, ex.StackTrace);
                                        HttpResponses.InternalServerError(ref clientContext);

                                        readable = false;
                                    }
                                    #endregion
                                }
                                else
                                {
                                    // A descriptor whose module name is not registered is answered
                                    // 404. This includes the empty name from an unreadable
                                    // descriptor, unless a plugin registered that name.
                                    HttpResponses.NotFound(ref clientContext);
                                    readable = false;
                                }
                            }
                            else
                            {
                                try
                                {
                                    // FileShare.ReadWrite lets the file be opened while another
                                    // process still holds it open for writing.
                                    media = new FileStream(location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    // fileExt has no leading dot, as SplitUrl returns it.
                                    clientContext.Response.ContentType = Mime.Get(fileExt);
                                }
                                catch (Exception)
                                {
                                    // A file that exists but cannot be opened is answered 500, and
                                    // the accept loop goes on.
                                    HttpResponses.InternalServerError(ref clientContext);
                                    readable = false;
                                }
                            }
                            #endregion

                            #region Destination
                            if (readable)
                            {
                                if (heartbeatrequired)
                                    SmallWebServer.CopyStreamToClient(media, clientContext, service, clientContext.Request.RequestTraceIdentifier.ToString(), bufferSize, (src, dst, svc, exc) =>
                                    {
                                        try
                                        {
                                            svc.ClientDisconnected(dst.Request.RequestTraceIdentifier.ToString());

                                            src.Close();

                                            dst.Response.OutputStream.Close();
                                        }
                                        catch (Exception)
                                        { }
                                    });
                                else
                                    SmallWebServer.CopyStreamToClient(media, clientContext, bufferSize, (src, dst, exc) =>
                                    {
                                        try
                                        {
                                            src.Close();

                                            dst.Response.OutputStream.Close();
                                        }
                                        catch (Exception)
                                        { }
                                    });
                            }
                            #endregion Destination
                        }
                        else
                        {
                            HttpResponses.NotFound(ref clientContext);
                        }
                    }

                    // The next accept starts only after this request has been set up, so setup
                    // time delays the following request but streaming does not.
                    server.BeginGetContext(ac, null);
                }
                catch (Exception ex)
                {
                    // An exception reaching here ends the accept chain, since BeginGetContext is
                    // not called again. done hands the exception to the completion handler.
                    done(ex);
                }
            };

            server.BeginGetContext(ac, null);
        }

        /// <summary>
        /// For http URLs, splits the path into a backslash folder relative to /TvServer, a file
        /// name and an extension without the dot. Example: /TvServer/web/page.html gives folders
        /// "\web", file "page" and extension "html". /TvServer/ gives folders "", file "index.html"
        /// and extension "".
        /// </summary>
        private static void SplitUrl(Uri address, out string folders, out string file, out string extension)
        {
            if (address.IsFile)
            {
                folders = address.LocalPath.Remove(address.LocalPath.LastIndexOf('\\'));
                file = address.LocalPath.Substring(address.LocalPath.LastIndexOf('\\')).Remove(address.LocalPath.LastIndexOf('.'));
                extension = address.LocalPath.Substring(address.LocalPath.LastIndexOf('.'));
            }
            else
            {
                folders = address.LocalPath.Substring(0, address.LocalPath.LastIndexOf('/'));
                folders = folders.Replace("/", "\\");
                // "\tvserver" is nine characters, so Substring(9) drops exactly that prefix, which
                // is matched without regard to case.
                if (folders.ToLowerInvariant().StartsWith("\\tvserver"))
                    folders = folders.Substring(9);
                // A dot counts as the extension separator only when it lies after the last slash.
                // In /TvServer/a.b/file the dot belongs to a folder, so file is "file" and the
                // extension is empty.
                if (address.LocalPath.Contains('.') && address.LocalPath.LastIndexOf('.') - address.LocalPath.LastIndexOf('/') - 1 >= 0)
                {
                    file = address.LocalPath.Substring(address.LocalPath.LastIndexOf('/') + 1, address.LocalPath.LastIndexOf('.') - address.LocalPath.LastIndexOf('/') - 1);
                    extension = address.LocalPath.Substring(address.LocalPath.LastIndexOf('.') + 1);
                }
                else
                {
                    file = address.LocalPath.Substring(address.LocalPath.LastIndexOf('/') + 1);
                    extension = "";
                }
            }
            if (file == "")
                file = "index.html";
        }

        /// <summary>
        /// Builds the disk path as wwwroot + folders + \ + file, adding .extension when there is
        /// one. Returns true only for an existing file inside wwwroot.
        /// </summary>
        private static bool LocationExists(string folders, string file, string extension, out string completePath)
        {
            string fullPath;

            if (extension == "")
                fullPath = String.Format(@"{0}\Team MediaPortal\MediaPortal TV Server\StreamTv\wwwroot{1}\{2}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), folders, file);
            else
                fullPath = String.Format(@"{0}\Team MediaPortal\MediaPortal TV Server\StreamTv\wwwroot{1}\{2}.{3}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), folders, file, extension);

            // completePath is set before the checks, so it holds the built path even when false is
            // returned.
            completePath = fullPath;

            string rootPath = String.Format(@"{0}\Team MediaPortal\MediaPortal TV Server\StreamTv\wwwroot", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            try
            {
                // The trailing directory separator stops a sibling folder such as "wwwroot2" from
                // passing the prefix check.
                string root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // GetFullPath resolves ".." segments, so a path leading above wwwroot fails the
                // prefix test. A path GetFullPath rejects also returns false.
                string resolved = Path.GetFullPath(fullPath);
                if (!resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            return File.Exists(fullPath);
        }

        /// <summary>
        /// Returns true whenever the file parses as XML. RequestDetails catches its own errors, so
        /// a well-formed file without the expected elements still gives true with an empty
        /// ModuleName. Only a load or parse failure gives false, with details null.
        /// </summary>
        private static bool IsValidXml(string location, System.Collections.Specialized.NameValueCollection query, string host, int port, out RequestDetails details)
        {
            try
            {
                details = new RequestDetails(query, XDocument.Load(location), host, port);
                return true;
            }
            catch (Exception)
            {
                details = null;
                return false;
            }
        }
        #endregion

        #region Stream Copy
        /// <summary>
        /// Copies source to the response in a loop of callbacks: each completed read starts a write
        /// of the bytes read, and each completed write starts the next read. The loop stops when a
        /// read returns 0 or an exception occurs. completed then receives null or the exception,
        /// posted through the AsyncOperation.
        /// </summary>
        private static void CopyStreamToClient(Stream source, HttpListenerContext destination, int bufferSize, Action<Stream, HttpListenerContext, Exception> completed)
        {
            // One buffer is reused because the next read begins only after EndWrite, so it is
            // never refilled while a write is using it.
            byte[] buffer = new byte[bufferSize];
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
            Action<Exception> done =
                e =>
                {
                    if (completed != null)
                        asyncOp.Post(state =>
                        {
                            completed(source, destination, e);
                        }, null);
                };

            AsyncCallback rc = null;
            rc =
                readResult =>
                {
                    try
                    {
                        // A read of 0 bytes means end of stream and ends the copy with no
                        // exception.
                        int bytesRead = source.EndRead(readResult);
                        if (bytesRead > 0)
                            destination.Response.OutputStream.BeginWrite(buffer, 0, bytesRead,
                                writeResult =>
                                {
                                    try
                                    {
                                        destination.Response.OutputStream.EndWrite(writeResult);

                                        source.BeginRead(buffer, 0, buffer.Length, rc, null);
                                    }
                                    catch (Exception ex)
                                    {
                                        done(ex);
                                    }
                                }, null);
                        else
                            done(null);
                    }
                    catch (Exception ex)
                    {
                        done(ex);
                    }
                };

            source.BeginRead(buffer, 0, bufferSize, rc, null);
        }

        /// <summary>
        /// The same loop as the other overload, plus service.HeartBeat(clientId) after every
        /// completed write. Example: with bufferSize 4096, a 1 MB stream needs at least 256 writes
        /// and so at least 256 heartbeats, since a read returns at most 4096 bytes.
        /// </summary>
        private static void CopyStreamToClient(Stream source, HttpListenerContext destination, IWebService service, string clientId, int bufferSize, Action<Stream, HttpListenerContext, IWebService, Exception> completed)
        {
            byte[] buffer = new byte[bufferSize];
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
            Action<Exception> done =
                e =>
                {
                    if (completed != null)
                        asyncOp.Post(state =>
                        {
                            completed(source, destination, service, e);
                        }, null);
                };

            AsyncCallback rc = null;
            rc =
                readResult =>
                {
                    try
                    {
                        int bytesRead = source.EndRead(readResult);
                        if (bytesRead > 0)
                            destination.Response.OutputStream.BeginWrite(buffer, 0, bytesRead,
                                writeResult =>
                                {
                                    try
                                    {
                                        destination.Response.OutputStream.EndWrite(writeResult);

                                        // An exception from HeartBeat ends the copy through done,
                                        // just like a failed write.
                                        service.HeartBeat(clientId);

                                        source.BeginRead(buffer, 0, buffer.Length, rc, null);
                                    }
                                    catch (Exception ex)
                                    {
                                        done(ex);
                                    }
                                }, null);
                        else
                            done(null);
                    }
                    catch (Exception ex)
                    {
                        done(ex);
                    }
                };

            source.BeginRead(buffer, 0, bufferSize, rc, null);
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Scans the Plugins folder for DLLs, creates every type assignable to IWebService, calls
        /// Initialize with the controller and registers it under its Name. A failure inside one DLL
        /// is logged and the scan moves on to the next file. Failing to list the folder is rethrown
        /// wrapped.
        /// </summary>
        private void LoadPlugins(TvControl.IController controller)
        {
            try
            {
                string[] files = Directory.GetFiles(String.Format(@"{0}\Team MediaPortal\MediaPortal TV Server\StreamTv\Plugins", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)), "*.dll");
                foreach (string file in files)
                {
                    try
                    {
                        Assembly assembly = Assembly.LoadFile(file);
                        // GetTypes throws if any type in the DLL cannot be loaded, which skips
                        // that whole DLL.
                        Type[] types = assembly.GetTypes();

                        if (assembly != null)
                        {
                            foreach (var type in types)
                            {
                                if (typeof(IWebService).IsAssignableFrom(type))
                                {
                                    // An abstract type, or one without a public parameterless
                                    // constructor, makes CreateInstance throw and abandons the
                                    // remaining types of the same DLL.
                                    IWebService service = Activator.CreateInstance(type) as IWebService;
                                    service.Initialize(controller);
                                    // A Name that is already registered makes Add throw after
                                    // Initialize has run. The first registration is kept and the
                                    // file is logged as a load error.
                                    GlobalPluginsProvider.Instance.Add(service.Name, service);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Log.Error("StreamTv: Error loading plugin: {0}", file);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error loading plugins.", ex);
            }
        }

        public void Dispose()
        {}
        #endregion
    }
}
