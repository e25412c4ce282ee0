/*
 * Talks to an update server. CheckForUpdates fills a URL template, reads the status of the XML
 * reply and, on 200, stores the update details in Info and the local target path in Package.
 * DownloadUpdate then fetches Info.url on a task into UpdateLocation, resuming a partial file with
 * a byte range. It reports progress through OnProgressEvent and failures through
 * OnDownloadException. When constructed with a callback, the object also runs a long-running task
 * that checks at most once a day during the noon hour and invokes the callback, until
 * NotifyUpdateAvailable is cancelled.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace WDUpdateUI
{
    public class UpdateAPI
    {
        /// <summary>
        /// Default query template, used when the UpdateURL app setting is absent: {0} is the update
        /// type, {1} the software ID, {2} the version, {3} the OS version number.
        /// </summary>
        private const string URL = "https://updates.example/download/update.asp?type={0}&swid={1}&ver={2}&os=WIN{3}";


        /// <summary>
        /// Both contracts map a root element named body with no namespace; request_status reads
        /// just the status, so it can be checked before the full reply is parsed.
        /// </summary>
        [DataContract(Name = "body", Namespace = "")]
        public class request_status
        {
            [DataMember(Name = "status", Order = 1)]
            public string status = string.Empty;
        }

        /// <summary>
        /// Full reply for status 200: size is the package length as text, later compared with the
        /// download's byte count, and the last segment of url names the local file.
        /// </summary>
        [DataContract(Name = "body", Namespace = "")]
        public class update_info
        {
            [DataMember(Name = "status", Order = 1)]
            public string status = string.Empty;
            [DataMember(Name = "version", Order = 2)]
            public string version = string.Empty;
            [DataMember(Name = "size", Order = 3)]
            public string size = string.Empty;
            [DataMember(Name = "url", Order = 4)]
            public string url = string.Empty;
            [DataMember(Name = "readme", Order = 5)]
            public string readme = string.Empty;
            [DataMember(Name = "alert", Order = 6)]
            public string alert = string.Empty;
        }

        public delegate void DownloadExceptionHandler(Exception ex);
        public event DownloadExceptionHandler OnDownloadException;
        /// <summary>
        /// Raised once per chunk from the download thread; setting cancel to true stops the
        /// download after that chunk and keeps the partial file for a later resume.
        /// </summary>
        public delegate void ProgressEventHandler(string product, string version, UInt64 size, UInt32 percentCompleted, out bool cancel);
        public event ProgressEventHandler OnProgressEvent;

        public string SoftwareID { get; set; }
        public string Version { get; set; }
        public string UpdateLocation { get; set; }
        public string Package { get; private set; }
        /// <summary>
        /// Cancelling this source ends the noon polling loop started by the constructor.
        /// </summary>
        public CancellationTokenSource NotifyUpdateAvailable { get; private set; }

        /// <summary>
        /// Body of the polling task; any exception escaping the inner handling ends the loop
        /// silently.
        /// </summary>
        private Action<UpdateAPI, Action<UpdateAPI>, CancellationToken> actionCheckForUpdate = (updater, notifyUpdateAvailable, cancellationToken) =>
        {
            try
            {
                int lastDay = -1;
                while (!cancellationToken.WaitHandle.WaitOne(0))
                {
                    DateTime time = DateTime.Now;
                    // Waits until the next minute boundary plus one more minute, e.g. at 11:58:15
                    // sleepSecs is 45 and the 1:45 wait ends at 12:00:00; a cancelled token ends
                    // the wait early and the loop exits.
                    int sleepSecs = 60 - (time.Second % 60);

                    TimeSpan sleepTime = new TimeSpan(0, 1, sleepSecs);
                    if (!cancellationToken.WaitHandle.WaitOne(sleepTime))
                    {
                        var now = DateTime.Now;
                        // Checks run only during the 12 o'clock hour, at most once per day of the
                        // year (tracked in lastDay), and only once SoftwareID and Version are set.
                        if (now.Hour == 12)
                        {
                            if (DateTime.Now.DayOfYear != lastDay)
                            {
                                if (!string.IsNullOrEmpty(updater.SoftwareID) && !string.IsNullOrEmpty(updater.Version))
                                {
                                    lastDay = System.DateTime.Now.DayOfYear;
                                    try
                                    {
                                        // A negative answer clears Info; the callback then runs on
                                        // its own task whether or not an update exists, so a null
                                        // Info tells it there is none. A failed check is
                                        // swallowed, and the day still counts as done.
                                        if (!updater.CheckForUpdates())
                                        {
                                            updater.Info = null;
                                        }

                                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                                        {
                                            notifyUpdateAvailable(updater);
                                        });
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        };

        public UpdateAPI(Action<UpdateAPI> notifyUpdateAvailable = null)
        {
            // The token source is created even without a callback, so NotifyUpdateAvailable is
            // never null.
            NotifyUpdateAvailable = new CancellationTokenSource();
            // Packages go to a Downloads folder under the shared public Documents folder.
            UpdateLocation = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Downloads");

            if (notifyUpdateAvailable != null)
            {
                Task.Factory.StartNew(() =>
                {
                    actionCheckForUpdate(this, notifyUpdateAvailable, NotifyUpdateAvailable.Token);
                }, NotifyUpdateAvailable.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        public update_info Info { get; private set; }

        public bool CheckForUpdates(string updateType = "autoupdate")
        {
            // Info is cleared first, so a thrown check or a 300/400 reply leaves no stale details;
            // Package is not cleared.
            Info = null;
            string url = string.Format(System.Configuration.ConfigurationManager.AppSettings["UpdateURL"] ?? URL, updateType, SoftwareID, Version, Environment.OSVersion.Version.ToString());

            // Network and HTTP errors from GetResponse propagate to the caller.
            HttpWebRequest requestRead = WebRequest.Create(url) as HttpWebRequest;

            using (WebResponse resp = requestRead.GetResponse())
            {
                using (MemoryStream body = new MemoryStream())
                {
                    using (var respStream = resp.GetResponseStream())
                    {
                        // The body is buffered in memory so it can be deserialized twice: once for
                        // the status and again for the details.
                        respStream.CopyTo(body);
                        body.Seek(0, SeekOrigin.Begin);
                        DataContractSerializer serializer = new DataContractSerializer(typeof(request_status));
                        request_status req_stat = serializer.ReadObject(body) as request_status;
                        // The status must be numeric text; anything else throws FormatException.
                        int status = Convert.ToInt32(req_stat.status);
                        switch (status)
                        {
                            case 200:
                                body.Seek(0, SeekOrigin.Begin);
                                serializer = new DataContractSerializer(typeof(update_info));
                                Info = serializer.ReadObject(body) as update_info;
                                // Package becomes the last URL segment joined to UpdateLocation,
                                // e.g. a URL ending in /files/setup.zip gives
                                // UpdateLocation\setup.zip.
                                string[] file = Info.url.Split(new char[1] { '/' });
                                if (file.Length > 0)
                                {
                                    Package = file[file.Length - 1];
                                }
                                Package = Path.Combine(UpdateLocation, Package);
                                return true;
                            // 300 and 400 both mean there is no update to offer; any other status
                            // throws.
                            case 300:
                            case 400:
                                return false;
                            default:
                                throw new System.Exception();
                        }
                    }
                }
            }
        }

        private Action<UpdateAPI> actionDownloadUpdate = (updater) =>
        {
            if (!Directory.Exists(updater.UpdateLocation))
            {
                Directory.CreateDirectory(updater.UpdateLocation);
            }

            long existLen = 0;
            long requestedLength = 0;
            int bytesRead = 0;
            // Reads in chunks of up to 4 MiB, so progress and cancellation are checked at most
            // once per chunk.
            byte[] buffer = new byte[1024 * 1024 * 4];

            if (File.Exists(updater.Package))
            {
                System.IO.FileInfo fInfo = new System.IO.FileInfo(updater.Package);
                existLen = fInfo.Length;
            }

            // The first request asks for the whole file, from byte 0, so that ContentLength gives
            // the full length.
            HttpWebRequest requestRead = WebRequest.Create(updater.Info.url) as HttpWebRequest;
            requestRead.Method = "GET";
            requestRead.AddRange(0);
            requestRead.Credentials = System.Net.CredentialCache.DefaultCredentials;

            WebResponse resp = null;
            try
            {
                resp = requestRead.GetResponse();
                requestedLength = resp.ContentLength;

                if (File.Exists(updater.Package))
                {
                    // An existing file is discarded when the server's length differs from
                    // Info.size or when the file is already that long, so only a shorter partial
                    // file of the right package is resumed. If the delete fails, existLen is 0 and
                    // the file is rewritten from the start.
                    if (requestedLength != Convert.ToInt64(updater.Info.size) || existLen >= requestedLength)
                    {
                        existLen = 0;
                        try
                        {
                            File.Delete(updater.Package);
                        }
                        catch
                        {
                        }
                    }
                }
                if (File.Exists(updater.Package))
                {
                    // Resuming needs a new request starting at existLen; e.g. with 400 of 1000
                    // bytes kept, bytes 400 onward are requested and appended.
                    if (existLen < requestedLength)
                    {
                        resp.Close(); resp = null;
                        requestRead.Abort();
                        requestRead = WebRequest.Create(updater.Info.url) as HttpWebRequest;
                        requestRead.Method = "GET";
                        requestRead.AddRange(existLen);
                        requestRead.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        resp = requestRead.GetResponse();
                    }
                }
                bool bCancel = false;
                using (Stream respStream = resp.GetResponseStream())
                {
                    // Append continues a kept partial file, while Create starts or truncates one;
                    // FileShare.None keeps others from opening the file during the transfer.
                    using (Stream fileStream = new FileStream(updater.Package, existLen > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        while ((bytesRead = respStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fileStream.Write(buffer, 0, bytesRead);

                            if (updater.OnProgressEvent != null)
                            {
                                // Percent is the file's total length over the full length, so
                                // resumed bytes count; e.g. 400 kept plus 300 new out of 1000
                                // gives 70.
                                updater.OnProgressEvent(updater.SoftwareID, updater.Info.version, Convert.ToUInt64(updater.Info.size), (uint)((float)fileStream.Length / (float)requestedLength * 100), out bCancel);
                            }
                            if (bCancel)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                if (resp != null)
                {
                    resp.Close();
                    resp = null;
                }
            }
        };
        /// <summary>
        /// Returns at once while the transfer runs on a task. Every exception, including a failure
        /// to start the task, reaches callers only through OnDownloadException, raised on the
        /// task's thread for download errors; with no subscriber it is dropped.
        /// </summary>
        public void DownloadUpdate()
        {
            try
            {
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    try
                    {
                        actionDownloadUpdate(this);
                    }
                    catch (Exception ex)
                    {
                        if (OnDownloadException != null)
                        {
                            OnDownloadException(ex);
                        }
                    }
                }, System.Threading.Tasks.TaskCreationOptions.PreferFairness);
            }
            catch (Exception ex)
            {
                if (OnDownloadException != null)
                {
                    OnDownloadException(ex);
                }
            }
        }
    }
}
