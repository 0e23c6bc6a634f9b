/*
 * Connects a sync engine to a CalDAV server for either events or tasks, turning server collections
 * into FolderInfo entries and iCalendar resources into SyncItem objects. Both constructors build a
 * DavRequestExecutionManager and a DavServer and log on at once. Later calls build URLs from
 * davServer.Url (BaseUrl, UserPrincipal, RootCollectionID, WorkingUrl) and send WebDAV methods
 * such as PROPFIND, REPORT, PUT, PROPPATCH, MKCALENDAR, MOVE and DELETE, often retrying once
 * against WorkingUrl when the first request returns no XML. Reads list .ics hrefs with a
 * calendar-query REPORT, load their bodies with a calendar-multiget REPORT, and parse each body
 * into DavSyncEvent or DavSyncTask values. Writes serialize a DDay.iCal calendar, PUT it with
 * callbacks that rebuild the request between attempts, then reload the resource, while folderCache
 * and ItemCache are kept in step with the server.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml;
using System.IO;
using DDay.iCal;
using DDay.iCal.Serialization.iCalendar;
using FT.Logging;
using OBNELIX.Clients.CalDav.Helpers;
using OBNELIX.Helper;
using OBNELIX.Helper.Agents;
using OBNELIX.Logging.ExtraErrorsLogger;
using OBNELIX.Model.SyncItems;
using Optional;
using Task = System.Threading.Tasks.Task;
using System.Diagnostics;
using System.Linq;
using OBNELIX.Clients.CalDav.Data;
using OBNELIX.Clients.CalDav.Activation;
using OBNELIX.Clients.CalDav.Activation.ConnectionFactories;
using OBNELIX.Clients.CalDav.Authorization;
using OBNELIX.Clients.CalDav.Interface;
using OBNELIX.Clients.Data;
using OBNELIX.Clients.Utilities;

namespace OBNELIX.Clients.CalDav
{
    /// <summary>
    /// Serves both the BaseClient operations and IBatchManagerSimulatorClient; the batch manager
    /// returned by GetBatchManager calls back into BatchSelectItemsImpl and PreInsertImpl of this
    /// instance.
    /// </summary>
    public class CalDavClient : BaseClient, IBatchManagerSimulatorClient
    {
        #region private members

        /// <summary>
        /// Holds the connection, the URL parts, the request helper and the server options. Every
        /// network method reads it, so both constructors assign it before calling Logon.
        /// </summary>
        private DavServer davServer;

        #endregion

        #region constructors

        /// <summary>
        /// The request manager is created first because DavServer takes it as a dependency; the
        /// resource provider supplies both the user name for the base class and the credentials
        /// used for authorization.
        /// </summary>
        public CalDavClient(SyncSystem syncSystem, IConnectionResourceProvider resourcesProvider, FolderType itemType, IEnumerable<FolderInfo> knownFolders, RequestExecutionManagerSettings remSettings)
            : base(syncSystem, itemType, resourcesProvider.UserName, knownFolders)
        {
            // AccountDescription can be read here because the base constructor has already run.
            RequestExecutionManager = new DavRequestExecutionManager(AccountDescription, remSettings);

            davServer = new DavServer(new DavConnectionAuthorization(resourcesProvider), Log, RequestExecutionManager, itemType);
            davServer.Logon();

            IsConnected = davServer != null;
        }

        /// <summary>
        /// Same setup as the other constructor, but the plain user name, password and URL are
        /// wrapped in an InternalResourceProvider, and the sync system is fixed to
        /// SyncSystem.CalDav.
        /// </summary>
        public CalDavClient(string userName, string password, string url, FolderType itemType, IEnumerable<FolderInfo> knownFolders, RequestExecutionManagerSettings remSettings)
            : base(SyncSystem.CalDav, itemType, userName, knownFolders)
        {
            RequestExecutionManager = new DavRequestExecutionManager(AccountDescription, remSettings);

            davServer = new DavServer(new DavConnectionAuthorization(new InternalResourceProvider(userName, password, url)), Log, RequestExecutionManager, itemType);
            davServer.Logon();
            IsConnected = davServer != null;
        }

        #endregion

        #region public members

        /// <summary>
        /// The principal segment of the server URL; MakeFolderPath, MakeItemPath and the root-path
        /// builders put it at the front of every relative path unless it equals RootCollectionID.
        /// </summary>
        public string ClientId { get { return davServer.Url.UserPrincipal; } }

        public override IServerInfo GetServerInfo()
        {
            return davServer;
        }

        public override bool IsFolderCreationSupported
        {
            // Read from the options the server reports; CreateCalendar checks this flag and throws
            // NotSupportedException when it is false, before any MKCALENDAR request is built.
            get { return davServer.Options.SupportsOption("MKCalendar"); }
        }

        public override bool IsMoveFolderSupported
        {
            get { return false; }
        }

        /// <summary>
        /// Batch-style add: only the first folder of the list is used, a null or empty list passes
        /// a null folder on, and a change tick of 0 means the create paths leave FullyUpdatedOnTick
        /// unset.
        /// </summary>
        public SyncItem AddItem(SyncItem sourceItem, List<FolderInfo> folders, out MissingDataOptions options)
        {
            var folder = folders?.FirstOrDefault();
            return AddItemFromProviderInternal(sourceItem, folder, 0, out options);
        }

        /// <summary>
        /// Same path as AddItem, except that the missing-data options produced by the create
        /// methods are discarded here.
        /// </summary>
        public override SyncItem AddItemFromProvider(SyncItem sourceItem, FolderInfo targetFolder, ulong changeVersionTick)
        {
            MissingDataOptions options;
            return AddItemFromProviderInternal(sourceItem, targetFolder, changeVersionTick, out options);
        }

        public override bool DeleteFolder(FolderInfo folder)
        {
            // A folder without a primary id has no server path, so no request is sent and false is
            // returned.
            if (string.IsNullOrEmpty(folder.PrimaryId)) return false;

            try
            {
                // MakeFolderPath gives a path relative to BaseUrl ending in a slash; for example,
                // principal "u1", root "cal" and folder id "work" give "u1/cal/work/".
                var fullUrl = davServer.Url.BaseUrl + MakeFolderPath(folder.PrimaryId);

                var description = string.Format("Delete folder [{0}]", folder.PrimaryId);
                var webResponse = davServer.Requests.ExecuteWebRequest(fullUrl, DavMethods.DELETE, string.Empty, Encoding.UTF8, true, null, description);
                // A failed DELETE returns false and leaves the folder in the cached list.
                if (!webResponse) return false;
                // The cached list is changed only after the server confirms the delete;
                // folderCache may be null when folders were never fetched, in which case there is
                // nothing to update.
                folderCache?.Remove(folder);
            }
            catch (Exception ex)
            {
                // Every exception is logged with extra error info and turned into false, so
                // callers of this method never see a throw.
                Log.ErrorException(string.Format("Failed to delete Folder with Id: '{0}'", folder.PrimaryId), ex,
                    ExtraErrorInfoCreator.GetExtraErrorInfo(GetType().Name, ex, ExtraErrorKeyword.DeleteFolder, null, "DeleteFolder"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes one resource and drops it from ItemCache; returns true both on success and when
        /// the server's failure message says the resource was not found.
        /// </summary>
        public override bool DeleteItem(string providerId, FolderInfo folder, bool throwOnException = true)
        {
            try
            {
                // For CalDAV servers the provider id is already a path relative to BaseUrl;
                // otherwise a vCard path is built, e.g. provider id "abc" with principal "u1"
                // gives "u1/carddavhome/card/abc.vcf".
                var fullUrl = davServer.Url.BaseUrl + (davServer.ServerType == ServerType.CalDav
                        ? providerId
                        : davServer.Url.UserPrincipal + "/carddavhome/card/" + providerId + ".vcf");

                var description = string.Format("Delete item [{0}]", providerId);
                // The null-conditional comparison is null, not true, when there is no manager or
                // no last message; the negation then makes those cases return false.
                if (!davServer.Requests.ExecuteWebRequest(fullUrl, DavMethods.DELETE, string.Empty, Encoding.UTF8, null, null, description))
                {
                    // check whether error was 'item not found' -> item is already deleted -> this is actually acceptable
                    if (!(RequestExecutionManager?.LastExceptionMessage?.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return false;
                    }
                }

                // Reached on success or on a not-found failure, so the cache entry goes away in
                // both cases where the resource is known to be absent.
                ItemCache.TryRemove(providerId);
                return true;
            }
            catch (Exception ex)
            {
                // throwOnException defaults to true, so by default the logged exception propagates
                // to the caller; passing false turns it into a false result.
                Log.ErrorException("Error deleting item: " + providerId + ".", ex, ExtraErrorInfoCreator.GetExtraErrorInfo(GetType().Name, ex, ExtraErrorKeyword.DeleteItem, null, "DeleteItem"));
                if (throwOnException) throw;
                return false;
            }
        }

        public override IEnumerable<SyncItem> FetchItems(List<FolderInfo> folders, FetchOptions options)
        {
            // Requested folders are replaced by their cached instances and unknown ones are
            // dropped; a null list means every cached folder. If none of the requested folders is
            // known, the list is empty and no request is sent.
            folders = (folders?.Select(x => GetFolderFromCache(x)).Where(x => x != null).ToList()) ?? FolderCache;
            if (folders.Count == 0) return Enumerable.Empty<SyncItem>();

            // Folder listing runs inside FetchItemsByFoldersInternal during this call, but the
            // Select that writes each item into ItemCache runs only as the caller enumerates;
            // deleted items are filtered out before they reach the cache.
            return FetchItemsByFoldersInternal(folders, CreateConverter(folders))
                .SelectMany(x => x.AsEnumerable())
                .Where(x => !x.IsDeleted)
                .Select(syncItem =>
                {
                    ItemCache.AddOrUpdate(syncItem.ProviderId, syncItem);
                    return syncItem;
                });
        }

        public override SyncItem PrepareEmptyItem()
        {
            // Any item type other than Event yields a task, so only an event client gets
            // DavSyncEvent instances.
            return ItemType == ItemType.Event ? (SyncItem)new DavSyncEvent() : new DavSyncTask();
        }

        /// <summary>
        /// Batch-style update: like AddItem, only the first folder is used and a tick of 0 is
        /// passed, while the missing-data options are returned to the caller.
        /// </summary>
        public SyncItem UpdateItem(string providerId, SyncItem sourceItem, List<FolderInfo> folders, out MissingDataOptions options)
        {
            var folder = folders?.FirstOrDefault();
            return UpdateItemFromProviderInternal(providerId, sourceItem, folder, 0, out options);
        }

        public override SyncItem UpdateItemFromProvider(string targetItemId, SyncItem sourceItem, FolderInfo targetFolder, ulong changeVersionTick)
        {
            MissingDataOptions options;
            return UpdateItemFromProviderInternal(targetItemId, sourceItem, targetFolder, changeVersionTick, out options);
        }

        public override IBatchManager GetBatchManager(BatchManagerOptions options, IAbstractLogger log)
        {
            // The simulator gets two hooks: Select resolves which items already exist on the
            // server, folder by folder, and PreInsert replaces iCal UIDs that would collide before
            // events are inserted.
            return new BatchManagerSimulator(this, options, log)
            {
                Select = BatchSelectItemsImpl,
                PreInsert = PreInsertImpl,
            };
        }

        public override bool UpdateItemMembership(string targetItemId, FolderInfo folderToUpdate, bool remove, SyncItem cachedItem, out SyncItem updatedSyncItem)
        {
            throw new NotImplementedException();
        }

        public ITodo GetTaskObject(string itemAddress)
        {
            var calendarCollection = GetCalendarCollection(itemAddress);
            if (calendarCollection != null && calendarCollection.Count > 0 && calendarCollection[0].Todos.Count > 0)
            {
                return calendarCollection[0].Todos[0];
            }
            return null;
        }

        #endregion

        #region IBatchManagerSimulatorClient implementation

        /// <summary>
        /// Fetches one resource by GET through the request manager's wrapper, decodes it with the
        /// charset from Content-Type, rewrites known text problems, parses it with DDay.iCal and
        /// normalizes organizer and attendee URIs. An empty body gives null.
        /// </summary>
        internal IICalendarCollection GetCalendarCollection(string itemAddress)
        {
            Log.ProfilingStartLog("GetCalendarCollection");

            var calDavUrl = new Uri(davServer.Url.BaseUrl + itemAddress);
            var description = string.Format("GetCalendarCollection of Event {0}", calDavUrl);
            var calendarCollection = RequestExecutionManager.ExecuteRequestSafellyPlus(() =>
            {
                // WebRequest.Create without a method set sends a GET; the connection object adds
                // the authorization to the request.
                var request = (HttpWebRequest)WebRequest.Create(calDavUrl);
                request = (HttpWebRequest)davServer.Connection.Authorize(request);
                Log.ProfilingStartLog("GetCalendarCollection_GetResponse");
                // FromAsync wraps BeginGetResponse and EndGetResponse in a task; the end callback
                // owns the response and its stream and disposes both before returning the text.
                var responseTask = Task.Factory.FromAsync(
                    (callback, state) => request.BeginGetResponse(callback, state),
                        result =>
                        {
                            using (var response = request.EndGetResponse(result))
                            using (var responseStream = response.GetResponseStream())
                            {
                                // For Content-Type text/calendar; charset="utf-8" the CharSet is
                                // "utf-8" in quotes, which Trim removes; a missing header or
                                // charset gives null and UTF-8 below.
                                var charset = System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(response.ContentType, out var mediaType) ? mediaType.CharSet?.Trim('"') : null;
                                // Encoding.GetEncoding throws for a charset name it does not know,
                                // and that exception surfaces inside the wrapper delegate.
                                var encoding = charset != null ? Encoding.GetEncoding(charset) : Encoding.UTF8;
                                // A null response stream is replaced by Stream.Null, so the reader
                                // returns an empty string and the method returns null instead of
                                // failing.
                                using (var reader = new StreamReader(responseStream ?? Stream.Null, encoding))
                                {
                                    return reader.ReadToEnd();
                                }
                            }
                        }, null);

                // Task.Result blocks the calling thread until the body is read, so this method is
                // synchronous despite the asynchronous API, and failures arrive wrapped in an
                // AggregateException.
                var responseText = responseTask.Result;
                Log.ProfilingEndLog("GetCalendarCollection_GetResponse");
                if (string.IsNullOrEmpty(responseText)) return null;
                Log.ProfilingStartLog("GetCalendarCollection_LoadFromStream");
                // The text is rewritten with FixCalendarsCollection(true) and
                // FixEmptyOrBrokenFields before parsing; batch-loaded bodies in
                // AdvancedEntry.DeserializeCollection use FixCalendarsCollection(false) instead.
                IICalendarCollection item = iCalendar.LoadFromStream(new StringReader(responseText.FixCalendarsCollection(true).FixEmptyOrBrokenFields()));
                var returnResult = FixDeserializedCollection(item);
                Log.ProfilingEndLog("GetCalendarCollection_LoadFromStream");
                return returnResult;
            }, targetDescription: description);
            Log.ProfilingEndLog("GetCalendarCollection");

            return calendarCollection;
        }

        protected override FolderInfo CreateFolderInternal(FolderInfo folderToInsert)
        {
            return CreateCalendar(folderToInsert);
        }

        /// <summary>
        /// The existing list is cleared and refilled rather than replaced, so any other holder of
        /// the same list instance sees the new folders.
        /// </summary>
        protected override void FetchFoldersInternal()
        {
            if (folderCache == null)
                folderCache = new List<FolderInfo>();
            else
                folderCache.Clear();

            folderCache.AddRange(GetAllCalDavFolders());
        }

        protected override FolderInfo UpdateFolderInternal(FolderInfo targetFolder, FolderInfo newFolderInfo)
        {
            // Without a primary id there is no path to patch, so null signals that nothing was
            // updated.
            if (string.IsNullOrEmpty(targetFolder.PrimaryId)) return null;
            try
            {
                var fullUrl = davServer.Url.BaseUrl + MakeFolderPath(targetFolder.PrimaryId);
                var description = string.Format("Update folder [{0}]", targetFolder.PrimaryId);
                // PROPPATCH body that sets only the display name; RepairCalendarName is applied to
                // the new name before it is put into the XML.
                var body = "<D:propertyupdate xmlns:D='DAV:'>" + Environment.NewLine +
                           "<D:set>" + Environment.NewLine +
                           "<D:prop>" + Environment.NewLine +
                           string.Format("<D:displayname>{0}</D:displayname>", newFolderInfo.DisplayName.RepairCalendarName()) + Environment.NewLine +
                           "</D:prop>" + Environment.NewLine +
                           "</D:set>" + Environment.NewLine +
                           "</D:propertyupdate>";

                var updateResult = davServer.Requests.ExecuteWebRequest(fullUrl, DavMethods.PROPPATCH, "application/xml; charset='utf-8'", Encoding.UTF8, true, body, description);
                if (updateResult)
                {
                    // Dropping folderCache discards the stale list before FolderCache is read
                    // again; the lookup uses Single, so a missing or duplicated id throws and the
                    // catch below turns it into a null result.
                    folderCache = null;
                    return FolderCache.Single(x => x.PrimaryId.Equals(targetFolder.PrimaryId));
                }
            }
            catch (Exception ex)
            {
                Log.ErrorException(string.Format("Failed to update Folder with Id: '{0}'", targetFolder.PrimaryId), ex,
                    ExtraErrorInfoCreator.GetExtraErrorInfo(GetType().Name, ex, ExtraErrorKeyword.UpdateFolderInternal, null, "UpdateFolderInternal"));
            }
            return null;
        }

        #endregion

        #region private members

        /// <summary>
        /// Path relative to BaseUrl, ending in a slash; the principal is not repeated when it
        /// equals the root id. Principal "u1", root "u1", id "work" gives "u1/work/"; principal
        /// "u1", root "cal" gives "u1/cal/work/". A null id uses "home".
        /// </summary>
        internal virtual string MakeFolderPath(string folderId)
        {
            return davServer.Url.UserPrincipal.Equals(davServer.Url.RootCollectionID)
                ? davServer.Url.RootCollectionID + "/" + (folderId ?? "home") + "/"
                : davServer.Url.UserPrincipal + "/" + davServer.Url.RootCollectionID + "/" + (folderId ?? "home") + "/";
        }

        /// <summary>
        /// Same prefix as MakeFolderPath without the null fallback. With fileNameIsItemId the name
        /// is a UID and ".ics" is appended, e.g. "u1/cal/work/abc.ics"; otherwise the file name is
        /// used as given, as when UpdateEvent moves an existing file.
        /// </summary>
        internal virtual string MakeItemPath(string folderId, string fileName, bool fileNameIsItemId)
        {
            if (fileNameIsItemId)
                return davServer.Url.UserPrincipal.Equals(davServer.Url.RootCollectionID)
                    ? davServer.Url.RootCollectionID + "/" + folderId + "/" + fileName + ".ics"
                    : davServer.Url.UserPrincipal + "/" + davServer.Url.RootCollectionID + "/" + folderId + "/" + fileName + ".ics";

            return davServer.Url.UserPrincipal.Equals(davServer.Url.RootCollectionID)
                ? davServer.Url.RootCollectionID + "/" + folderId + "/" + fileName
                : davServer.Url.UserPrincipal + "/" + davServer.Url.RootCollectionID + "/" + folderId + "/" + fileName;
        }

        /// <summary>
        /// Dispatches updates by item type. Incompatible-event and not-found exceptions propagate;
        /// any other exception is logged as an upload failure. Those failures, and item types other
        /// than Event and Task, end with a null item and null options.
        /// </summary>
        private SyncItem UpdateItemFromProviderInternal(string targetItemId, SyncItem sourceItem, FolderInfo targetFolder, ulong changeVersionTick, out MissingDataOptions options)
        {
            Log.Debug(new AbstractLogMessageGenerator(() => string.Format("Updating item Id = '{0}'.", targetItemId)));
            try
            {
                switch (sourceItem.ItemType)
                {
                case ItemType.Event:
                    // Events are cast here, while tasks are passed on as SyncItem and cast to
                    // FTTask inside UpdateTask.
                    return UpdateEvent(targetItemId, (FTEvent)sourceItem, targetFolder, changeVersionTick, out options);

                case ItemType.Task:
                    return UpdateTask(targetItemId, sourceItem, targetFolder, changeVersionTick, out options);
                }
            }
            catch (IncompatibleCalendarEventException)
            {
                throw;
            }
            catch (ItemNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ClientErrorHandlerExtension.LogItemCreationFailure(Log, sourceItem, "upload", ex);
            }
            options = null;
            return null;
        }

        /// <summary>
        /// Absolute URL of the collection root: BaseUrl + "u1/" when principal and root id match,
        /// otherwise BaseUrl + "u1/cal/". GetAllCalDavFolders compares the current URL with this
        /// value to decide whether to fall back to WorkingUrl.
        /// </summary>
        private string FormatRootCollectionPath()
        {
            return davServer.Url.UserPrincipal.Equals(davServer.Url.RootCollectionID)
                ? davServer.Url.BaseUrl + davServer.Url.UserPrincipal + "/"
                : davServer.Url.BaseUrl + davServer.Url.UserPrincipal + "/" + davServer.Url.RootCollectionID + "/";
        }

        /// <summary>
        /// Lists collections with a PROPFIND, keeps those whose component matches the client's
        /// ItemType, marks shared or subscribed ones read-only, chooses one default folder by
        /// localized names or path fragments, and returns the list default-first, then by name.
        /// Exceptions are logged and rethrown; profiling is closed in finally.
        /// </summary>
        private List<FolderInfo> GetAllCalDavFolders(string url = "")
        {
            // The profiling key combines sync system, item type and user name; the finally block
            // builds the same string so start and end entries match.
            Log.ProfilingStartLog(string.Format("{0}_{1}_{2}_FetchFolders", SyncSystem, ItemType, davServer.Connection.ConnectionResources.UserName));

            try
            {
                // Requests only resource type, display name and supported component set; the
                // parsing below reads exactly these properties.
                const string body = @"<d:propfind xmlns:d='DAV:' xmlns:c='urn:ietf:params:xml:ns:caldav'>
		                <d:prop>
		                    <d:resourcetype/>
		                    <d:displayname/>
		                    <c:supported-calendar-component-set/>
		                </d:prop>
		            </d:propfind>";

                var description = string.Format("Retrieving CalDav folders");
                // An empty url means the first attempt, which goes to the collection root.
                if (string.IsNullOrEmpty(url)) url = FormatRootCollectionPath();

                var foldersXml = davServer.Requests.GetWebResponseXml(url, DavMethods.PROPFIND,
                    "application/xml; charset='UTF-8'", Encoding.UTF8, null, body, description);

                // The fallback runs at most once: a null answer from the root path triggers one
                // recursive call with WorkingUrl, and on that call url no longer equals the root
                // path, so a second null throws. If WorkingUrl already equals the root path, it
                // throws without retrying.
                if (foldersXml == null && url.Equals(FormatRootCollectionPath()) && !url.Equals(davServer.Url.WorkingUrl.ToString()))
                {
                    return GetAllCalDavFolders(davServer.Url.WorkingUrl.ToString());
                } 
                if(foldersXml == null)
                {
                    throw new Exception("Failed to get CalDav folder list");
                }

                var newList = new List<FolderInfo>();

                const string calVtodo = "VTODO";
                const string calVevent = "VEVENT";

                // Children of the response root are candidate entries; an href containing ".ics"
                // is a calendar resource rather than a collection, so it is skipped. A missing
                // root element yields an empty sequence.
                var calendarPaths = foldersXml.DocumentElement?.ChildNodes.OfType<XmlElement>().Where(calNode =>
                       {
                           var href = calNode.GetChild("href", "D:");
                           return href != null && !href.InnerText.Contains(".ics");
                       }).ToList() ?? Enumerable.Empty<XmlElement>();

                // Localized folder names used to choose the default folder; every comparison with
                // them is case-insensitive under the current culture.
                var calendarWorkAliases = (new[] { "Work", "Darbo", "Arbeit", "Travail" }).ToList();

                var calendarCalendarAliases = (new[] { "Calendar", "Kalendorius", "Календарь", "Kalender", "Calendrier" }).ToList();

                var homeAliases = (new[] { "Home", "Namų", "Zuhause", "Maison" }).ToList();
                var taskTasksAliases = (new[] { "Tasks", "Užduotys", "Uzduotys", "Задания", "Aufgaben", "Tâches" }).ToList();
                var taskRemindersAliases = (new[] { "Reminders", "Priminimai", "Напоминания", "Erinnerungen", "Rappels" }).ToList();

                // Makes sure that within the loop only the first owned folder matching the home or
                // reminders rules becomes default.
                var homeFolderCreated = false;
                foreach (var folder in calendarPaths)
                {
                    var hrefPath = folder.GetChild("href", "D:");

                    if (hrefPath == null) continue;
                    FolderType itemType;
                    XmlElement subscribed;
                    XmlElement displayName;

                    try
                    {
                        // The result is not kept; any exception raised while probing these nodes
                        // sends the folder to the catch below, which skips it.
                        folder.GetChild(new List<string> { "propstat", "prop", "resourcetype", "calendar" }, "D:");

                        // A shared marker is looked up first and a subscribed marker only when it
                        // is absent; either one makes the folder read-only further down.
                        subscribed = folder.GetChild(new List<string> { "propstat", "prop", "resourcetype", "shared" }, "D:");
                        if (subscribed == null)
                        {
                            subscribed = folder.GetChild(new List<string> { "propstat", "prop", "resourcetype", "subscribed" }, "D:");
                        }

                        displayName = folder.GetChild(new List<string> { "propstat", "prop", "displayname" }, "D:");
                        // A collection without a display name is skipped.
                        if (displayName == null) continue;

                        var isTaskFolder = false;

                        // A task client scans the whole component set, so a collection that lists
                        // VTODO among other components still counts as a task folder; a node
                        // without a name attribute throws and the folder is skipped by the catch.
                        if (ItemType == ItemType.Task)
                        {
                            var componentNode = folder.GetChild(new List<string> { "propstat", "prop", "supported-calendar-component-set" }, "D:");
                            var nodeList = componentNode.ChildNodes;
                            foreach (var node in nodeList)
                            {
                                if (((XmlNode)node).Attributes["name"].InnerText.Equals(calVtodo))
                                {
                                    isTaskFolder = true;
                                }
                            }
                        }

                        // When the scan found no VTODO, or for an event client, the first comp
                        // element decides; a collection listing VTODO before VEVENT is therefore
                        // seen as a task collection and skipped by an event client.
                        var componentName = ItemType == ItemType.Task && isTaskFolder
                                                    ? calVtodo
                                                    : (folder.GetChild(new List<string> { "propstat", "prop", "supported-calendar-component-set", "comp" }, "D:").Attributes["name"].InnerText);
                        // Inside the try, continue moves on to the next folder; it is reached for
                        // components that do not match the client type and for components other
                        // than VTODO and VEVENT.
                        switch (componentName)
                        {
                        case calVtodo:
                            itemType = FolderType.Task;
                            if (ItemType != ItemType.Task) continue;
                            break;
                        case calVevent:
                            itemType = FolderType.Event;
                            if (ItemType != ItemType.Event) continue;
                            break;
                        default:
                            continue;
                        }
                    }
                    catch (Exception) // Folder dont have any calendar element 
                    {
                        continue;
                    }

                    var isDefault = false;
                    // A collection with neither shared nor subscribed marker is treated as owned
                    // by the user.
                    var rights = subscribed == null ? AccessRights.Owner : AccessRights.ReadOnly;
                    // First default rule for owned folders: an event folder named like a home
                    // alias or with "/home/" in its href, a task folder named like a reminders
                    // alias or with "/tasks/" in its href; e.g. href "/u1/cal/home/" makes that
                    // event folder default.
                    if (!homeFolderCreated && rights == AccessRights.Owner)
                    {
                        if (itemType == FolderType.Event)
                        {
                            if (homeAliases.Any(alias => string.Compare(displayName.InnerText, alias, StringComparison.CurrentCultureIgnoreCase) == 0)
                                || hrefPath.InnerText.ToLower().Contains("/home/"))
                            {
                                isDefault = true;
                                homeFolderCreated = true;
                            }
                        }
                        else
                        {
                            if (taskRemindersAliases.Any(alias => string.Compare(displayName.InnerText, alias, StringComparison.CurrentCultureIgnoreCase) == 0)
                                || hrefPath.InnerText.ToLower().Contains("/tasks/"))
                            {
                                isDefault = true;
                                homeFolderCreated = true;
                            }
                        }
                    }

                    // The folder id is the last non-empty path segment, e.g. "/u1/cal/work/" gives
                    // "work", which MakeFolderPath later appends again.
                    var folderId = hrefPath.InnerText.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Last();

                    newList.Add(new FolderInfo(itemType, displayName.InnerText, folderId, null, null, isDefault, false, rights, null));
                }

                // Second pass when no folder was marked: events take an owned Work alias, then an
                // owned Calendar alias; tasks take an owned Tasks alias. Failing that, the first
                // owned folder; failing that, a lone read-only folder.
                if (newList.Count(x => x.IsDefault) == 0)
                {
                    FolderInfo defaultFolder;
                    if (ItemType == ItemType.Event)
                    {
                        defaultFolder = newList.FirstOrDefault(x => x.FolderType == FolderType.Event && x.AccessRights == AccessRights.Owner && calendarWorkAliases.Any(alias =>
                                string.Compare(x.DisplayName, alias, StringComparison.CurrentCultureIgnoreCase) == 0))
                                        ?? newList.FirstOrDefault(x => x.FolderType == FolderType.Event && x.AccessRights == AccessRights.Owner && calendarCalendarAliases.Any(alias =>
                                            string.Compare(x.DisplayName, alias, StringComparison.CurrentCultureIgnoreCase) == 0));
                    }
                    else // task
                    {
                        defaultFolder = newList.FirstOrDefault(f => f.FolderType == FolderType.Task && f.AccessRights == AccessRights.Owner && taskTasksAliases.Any(alias =>
                            string.Compare(f.DisplayName, alias, StringComparison.CurrentCultureIgnoreCase) == 0));
                    }

                    if (defaultFolder != null)
                    {
                        defaultFolder.IsDefault = true;
                    }
                    else
                    {
                        var writableFolder = newList.FirstOrDefault(x => x.AccessRights == AccessRights.Owner);

                        if (writableFolder != null)
                        {
                            writableFolder.IsDefault = true;
                        }
                        else if (newList.Count == 1)
                        {
                            // A single read-only folder is promoted to default and also given
                            // owner rights, so it can serve as the write target.
                            newList[0].IsDefault = true;
                            newList[0].AccessRights = AccessRights.Owner;
                        }
                    }
                }

                // Default folders sort first, then the rest by display name.
                return newList.OrderByDescending(x => x.IsDefault).ThenBy(z => z.DisplayName).ToList();
            }
            catch(Exception ex)
            {
                Log.ErrorException("Error in a GetAllCalDavFolders()", ex,
                    ExtraErrorInfoCreator.GetExtraErrorInfo(GetType().Name, ex, ExtraErrorKeyword.GetAllCalDavFolders, null, "GetAllCalDavFolders"));
                throw;
            }
            finally
            {
                Log.ProfilingEndLog(string.Format("{0}_{1}_{2}_FetchFolders", SyncSystem, ItemType, davServer.Connection.ConnectionResources.UserName), "Finished folders fetch.");
            }
        }

        /// <summary>
        /// Iterator: nothing runs until enumeration. It lists the folder, fetches and converts the
        /// non-delete entries, caching those not deleted, then yields items converted from the
        /// delete entries, and writes the folder's token only after the caller has enumerated to
        /// the end.
        /// </summary>
        private IEnumerable<SyncItem> EnumerateItems(FolderInfo folder, string token, IPersistentTokenStore tokenStore)
        {
            string newToken = string.Empty;
            IEnumerable<BatchEntry> entries = ReportFolderItems(folder);
            // FilterWhere separates the delete entries: the remaining entries go through
            // FetchItemsInternal with LoadPropertiesForItems, and the separated ones, exposed as
            // FilteredItems, are converted directly without loading properties.
            var filteredDeletes = entries.FilterWhere(item => item.IsDelete);

            var converter = CreateConverter(new List<FolderInfo>(new[] { folder }));
            var fetchedItems = FetchItemsInternal(filteredDeletes, this.LoadPropertiesForItems, converter).SelectMany(x => x.AsEnumerable());
            foreach (var item in fetchedItems)
            {
                if (!item.IsDeleted)
                {
                    ItemCache.AddOrUpdate(item.ProviderId, item);
                }
                yield return item;
            }

            var deletesForFolder = filteredDeletes.FilteredItems.SelectMany(converter);
            foreach (var item in deletesForFolder)
            {
                yield return item;
            }

            tokenStore?.SetToken(folder.PrimaryId, newToken);
        }

        /// <summary>
        /// Sends a calendar-query REPORT asking only for ETags of components of the client's type
        /// and returns one BatchEntry per ".ics" href, with no body and the folder's id as parent.
        /// The DavItems enum name, such as VEVENT, becomes the inner comp-filter value.
        /// </summary>
        private IEnumerable<BatchEntry> ReportFolderItems(FolderInfo folder, string url = "")
        {
            var itemType = (DavItems)ItemType;
            var body = string.Format(@"<c:calendar-query xmlns:d='DAV:' xmlns:c='urn:ietf:params:xml:ns:caldav'>
                <d:prop>
                    <d:getetag/>
                </d:prop>
                <c:filter>
                    <c:comp-filter name='VCALENDAR'>
                        <c:comp-filter name='{0}'/>
                    </c:comp-filter>
                </c:filter>
                </c:calendar-query>", itemType);
            var description = string.Format("Retrieving {0} items from folder {1}", itemType, folder.DisplayName);

            var urlToActivate = string.IsNullOrEmpty(url) ? davServer.Url.BaseUrl + MakeFolderPath(folder.PrimaryId) : url;

            var xmlDocument = davServer.Requests.GetWebResponseXml(urlToActivate, DavMethods.REPORT,
                              "application/xml; charset='UTF-8'", Encoding.UTF8, null, body, description);

            // The fallback to WorkingUrl + folder id + "/" happens once: only the first,
            // default-path attempt may recurse, and only when the fallback URL differs from it;
            // the second attempt's URL no longer equals the default path.
            if(xmlDocument == null && urlToActivate.Equals(davServer.Url.BaseUrl + MakeFolderPath(folder.PrimaryId)))
            {
                if (!urlToActivate.Equals(davServer.Url.WorkingUrl?.ToString() + folder.PrimaryId + "/"))
                {
                    return ReportFolderItems(folder, davServer.Url.WorkingUrl?.ToString() + folder.PrimaryId + "/");
                }
            }

            if (xmlDocument == null)
            {
                var lastErrorMessage = RequestExecutionManager.LastExceptionMessage;
                // The exception message carries the request manager's last error text, or
                // "<unspecified>" when there is none.
                throw new KeywordBaseException("Unable to get list of folder's resources. Reason: " + (string.IsNullOrEmpty(lastErrorMessage) ? "<unspecified>" : lastErrorMessage),
                    "Unable to get list of folder's resources.", ExtraErrorKeyword.FailedToRetrieveBatchOfItems);
            }

            // The projection is lazy; callers materialize it, FindItemsInFolders through AddRange
            // and BatchSelectItemsImpl through ToList.
            return xmlDocument.DocumentElement
                ?.ChildNodes.OfType<XmlElement>().Select(calNode => calNode.GetChild("href", "D:")).Where(href => href != null && href.InnerText.Contains(".ics"))
                        .Select(href => new BatchEntry(href.InnerText, null, folder.PrimaryId)) ?? Enumerable.Empty<BatchEntry>();
        }

        /// <summary>
        /// Other item types return null with null options without contacting the server.
        /// </summary>
        private SyncItem AddItemFromProviderInternal(SyncItem sourceItem, FolderInfo targetFolder, ulong changeVersionTick, out MissingDataOptions options)
        {
            switch(sourceItem.ItemType)
            {
            case ItemType.Event:
                return CreateEvent((FTEvent)sourceItem, targetFolder, changeVersionTick, out options);

            case ItemType.Task:
                return CreateTask((FTTask)sourceItem, targetFolder, changeVersionTick, out options);

            default:
                options = null;
                return null;
            }
        }

        /// <summary>
        /// Builds a new VEVENT, PUTs it to a path named after its UID, and reloads it unless
        /// reloads are avoided. Exceptions of a recurring series are sent to UpdateEvent on their
        /// master. A ConflictingCalendarEventException leads to one retry with a new GUID when the
        /// UID is longer than 100 characters; otherwise the method returns null.
        /// </summary>
        private DavSyncEvent CreateEvent(FTEvent sourceEvent, FolderInfo folder, ulong changeVersionTick, out MissingDataOptions options)
        {
            Log.ProfilingStartLog("CreateEvent");

            var fixOnceDone = false;
            // The loop repeats only through the continue in the conflict handler, which first sets
            // fixOnceDone so the while condition holds; a second conflict finds fixOnceDone true
            // and breaks, and every other path returns from inside the loop.
            do
            {
                try
                {
                    // The cached folder instance supplies the PrimaryId used in the item path.
                    folder = GetFolderFromCache(folder, true);
                    if (sourceEvent.IsException)
                    {
                        // An exception occurrence is stored inside its master's resource, so it is
                        // written by updating the master at RecurringMasterProviderId.
                        return UpdateEvent(sourceEvent.RecurringMasterProviderId.FieldValue, sourceEvent, folder, changeVersionTick, out options);
                    }

                    var iCal = new iCalendar();

                    IEvent targetEvent = null;

                    // CleanupIcalUId normalizes a non-empty UID before UpdateEventProperties
                    // copies it onto the new event.
                    var icalUid = sourceEvent.IcalUid.ValueOr("");
                    if (!string.IsNullOrEmpty(icalUid))
                    {
                        sourceEvent.IcalUid = Option.Some(FTEvent.CleanupIcalUId(icalUid));
                    }

                    var modifiedFields = sourceEvent.GetModifiedFields(null);
                    string oldDescription;
                    // targetEvent is null, so UpdateEventProperties creates the event in iCal,
                    // applies notes and core properties, and hands it back through ref.
                    UpdateEventProperties(ref targetEvent, iCal, sourceEvent, sourceEvent.IsFloating, modifiedFields, out oldDescription, out options);

                    // The file name is the event's UID plus ".ics", so the UID decides the
                    // resource URL.
                    var itemAddress = MakeItemPath(folder.PrimaryId, targetEvent.UID, true);

                    var serializer = new iCalendarSerializerEx(iCal);
                    var body = serializer.SerializeToString(iCal);

                    var fullUrl = davServer.Url.BaseUrl + itemAddress;
                    var description = string.Format("Creation of Event {0}", itemAddress);

                    // These text rewrites are applied to the serialized body after serialization.
                    body = body.ReplaceUTCStart().ReplaceUTCEnd().FixDTStamp();
                    // HttpWebRequest objects cannot be sent twice, so the callbacks below build a
                    // fresh request from a new body through this function and reassign req.
                    Func<string, HttpWebRequest> requestBuilder = b => davServer.Requests.FormatforPutWebRequest(fullUrl, DavMethods.PUT, "text/calendar", Encoding.UTF8, false, b, false, false);
                    var req = requestBuilder(body);

                    // The wrapper runs the PUT and may call the supplied callbacks between
                    // attempts: one writes a shorter Description and rebuilds req, the other
                    // assigns a new GUID as UID, rebuilds req and returns true.
                    var res = RequestExecutionManager.ExecuteRequestSafellyPlus(() =>
                    {
                        // A PUT that completes without throwing counts as success; Close releases
                        // the response at once.
                        req.GetResponse().Close();
                        Log.Debug(new AbstractLogMessageGenerator(() => string.Format("Executed request: {0}", description)));
                        return targetEvent;
                    }, null, RequestExecutionManager.RestoreLongFieldMethod("Description", oldDescription, n =>
                    {
                        targetEvent.Description = n;
                        var bodyReduced = serializer.SerializeToString(iCal);
                        req = requestBuilder(bodyReduced);
                    }, options, SyncItem.SyncItemNotesIndex, description), description, null, body, null, 5, 3, () =>
                    {
                        targetEvent.UID = Guid.NewGuid().ToString();
                        var bodyWithNewUid = serializer.SerializeToString(iCal);
                        req = requestBuilder(bodyWithNewUid);
                        return true;
                    }, null);

                    // A null result means the wrapper did not complete the request, so no item is
                    // returned.
                    if (res == null)
                    {
                        return null;
                    }

                    // Returns a lightweight item carrying only the address and skips the extra GET
                    // that a reload would cost.
                    if (AvoidReloadsForNonSyncScenarios)
                    {
                        return new DavSyncEvent(itemAddress);
                    }
                    object objectFromService;
                    // UpdateCacheWithItemFromService also writes ItemCache; if the reload finds no
                    // events the cast yields null, SetMissingData throws, and the general catch
                    // logs it and returns null.
                    var davSyncEvent = (DavSyncEvent)UpdateCacheWithItemFromService(itemAddress, folder, changeVersionTick, out objectFromService);
                    davSyncEvent.SetMissingData(sourceEvent, options);
                    return davSyncEvent;
                }
                catch (ConflictingCalendarEventException)
                {
                    if (!fixOnceDone)
                    {
                        // Only UIDs longer than 100 characters are replaced; a conflict on a
                        // 40-character UID goes straight to break and the method returns null.
                        if ((sourceEvent.IcalUid.ValueOr("")?.Length ?? 0) > 100)
                        {
                            sourceEvent.IcalUid = Option.Some(Guid.NewGuid().ToString());
                            fixOnceDone = true;
                            continue;
                        }
                    }

                    break;
                }
                catch (IncompatibleCalendarEventException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    ClientErrorHandlerExtension.LogItemCreationFailure(Log, sourceEvent, "upload", ex);
                    options = null;
                    return null;
                }
                finally
                {
                    Log.ProfilingEndLog("CreateEvent");
                }
            } while (fixOnceDone);

            options = null;
            return null;
        }

        /// <summary>
        /// Attachments without a MANAGED-ID parameter are dropped, so the list holds only those
        /// that can be identified later.
        /// </summary>
        public List<FTAttachment> PrepareAttachments(IEvent item)
        {
            return item.Attachments    
                                        .Select(ToPlatformAttachment)
                                        .Where(x => x != null)
                                        .ToList();
        }

        /// <summary>
        /// Maps a server attachment to FTAttachment with a deferred download. The ETag joins id and
        /// size, e.g. id "a1" with SIZE "2048" gives "a1-2048"; a missing or unparsable SIZE leaves
        /// Size unset before the ETag is built.
        /// </summary>
        private FTAttachment ToPlatformAttachment(IAttachment attachment) 
        {
            var id = attachment.Parameters.Get("MANAGED-ID");
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // The download is wrapped in a delegate that receives the attachment and fetches its
            // Url through the request helper when invoked.
            var result = new FTAttachment((target) =>
            {
                return davServer.Requests.DownloadAttachment(target.Url);
            })
            {
                Id = id,
                Url = attachment.Uri.OriginalString,
                FileName = attachment.Parameters.Get("FILENAME"),
                ContentType = attachment.FormatType
            };

            int n;
            if (int.TryParse(attachment.Parameters.Get("SIZE"), out n)) 
            {
                result.Size = (uint)n;
            }

            result.ETag = string.Format("{0}-{1}", result.Id, result.Size);

            return result;
        }

        public DavSyncTask CreateTask(FTTask sourceTask, FolderInfo folder, ulong changeVersionTick, out MissingDataOptions options, Todo originalTask = null)
        {
            options = MissingDataOptions.GetNew();
            // The original description is what RestoreLongFieldMethod receives as the old value; a
            // new task passes an empty string.
            var notes = originalTask == null ? string.Empty : originalTask.Description;
            try
            {
                folder = GetFolderFromCache(folder, true);

                var isUpdate = originalTask != null;
                var uid = !isUpdate ? Guid.NewGuid().ToString() : originalTask.UID;
                // The path is built from the target folder and the UID, e.g.
                // "u1/cal/tasks/<uid>.ics", and also serves as the cache key and the address
                // reloaded after the PUT.
                var fileName = MakeItemPath(folder.PrimaryId, uid, true);
                // The cached copy is the comparison base for GetModifiedFields, so only fields
                // that differ from it count as modified on update.
                var sourceSyncTask = GetSyncItemFromCache(fileName);

                var iCal = new iCalendar();
                Todo destinationTask;

                if (originalTask != null)
                {
                    destinationTask = originalTask;
                    iCal.Todos.Add(destinationTask);
                }
                else
                {
                    destinationTask = iCal.Create<Todo>();
                }

                if(!isUpdate)
                {
                    destinationTask.UID = uid;
                }

                var modifiedFields = sourceTask.GetModifiedFields(sourceSyncTask);

                if (!isUpdate || modifiedFields.Contains(SyncItem.SyncItemNotesIndex))
                {
                    if (sourceTask.Notes.FieldHasValue)
                    {
                        bool missedSomeData;
                        // The notes are limited by Settings.MaxNotesLength; the missedSomeData
                        // flag returned alongside is recorded as a missed notes field.
                        var valueToSet = sourceTask.Notes.AsPlainTextMax(RequestExecutionManager.Settings.MaxNotesLength, out missedSomeData).TextToVariables();
                        // A new task always takes the value; an update sets it only when it
                        // differs, so an unchanged description does not force a PUT.
                        if (!isUpdate || !EqualityHelper.StringEquals(destinationTask.Description, valueToSet))
                        {
                            destinationTask.Description = valueToSet;
                            options.UpdatedFields.Add(SyncItem.SyncItemNotesIndex);
                        }
                        if (missedSomeData)
                        {
                            options.MissedFields.Add(SyncItem.SyncItemNotesIndex);
                        }
                    }
                }

                if (!isUpdate || modifiedFields.Contains(SyncItem.SyncItemSubjectIndex))
                {
                    // The helper reports whether it changed anything, and only then is the subject
                    // index recorded as updated.
                    if (Helpers.Extensions.UpdateTaskPropertiesCoreData(sourceTask, isUpdate, destinationTask))
                    {
                        options.UpdatedFields.Add(SyncItem.SyncItemSubjectIndex);
                    }
                }

                // Nothing differs from the server copy, so no request is sent.
                if (isUpdate && !options.UpdatedFields.Any())
                {
                    return sourceSyncTask as DavSyncTask ?? new DavSyncTask(fileName, destinationTask, folder, this, false);
                }

                // LastModified is stamped only when the task is actually written.
                destinationTask.LastModified = new iCalDateTime(DateTime.UtcNow);

                var serializer = new iCalendarSerializerEx(iCal);
                var body = serializer.SerializeToString(iCal);

                var fullUrl = davServer.Url.BaseUrl + fileName;
                var description = string.Format("{0} of Task {1}", isUpdate ? "Update" : "Creation", uid);
                Func<string, HttpWebRequest> requestBuilder = b =>
                {
                    // isUpdate is passed to the header builder, so creation and update requests
                    // can carry different PUT headers.
                    var headers = davServer.Requests.FormatHeaders(DavMethods.PUT, b, isUpdate, false, true);
                    return davServer.Requests.FormatWebRequest(fullUrl, DavMethods.PUT, "text/calendar", Encoding.UTF8, b, headers);
                };
                var req = requestBuilder(body);

                if (RequestExecutionManager.ExecuteRequestSafellyPlus(() =>
                {
                    req.GetResponse().Close();
                    Log.Debug(new AbstractLogMessageGenerator(() => string.Format("Executed request: {0}", description)));
                    return destinationTask;
                }, restoreRequestBody: RequestExecutionManager.RestoreLongFieldMethod("Description", notes, n =>
                {
                    destinationTask.Description = n;
                    var bodyReduced = serializer.SerializeToString(iCal);
                    req = requestBuilder(bodyReduced);
                }, options, SyncItem.SyncItemNotesIndex, description),
                    targetDescription: description, targetItemBody: body) == null)
                {
                    return null;
                }

                if (AvoidReloadsForNonSyncScenarios)
                {
                    return new DavSyncTask(fileName);
                }

                // The task is downloaded again so the returned item reflects what the server
                // stored; a tick of 0 leaves FullyUpdatedOnTick untouched.
                var task = GetTaskObject(fileName);
                var syncTask = new DavSyncTask(fileName, task, folder, this, false);
                if (changeVersionTick > 0)
                {
                    syncTask.FullyUpdatedOnTick = changeVersionTick;
                }

                syncTask.SetMissingData(sourceTask, options);
                ItemCache.AddOrUpdate(syncTask.ProviderId, syncTask);
                return syncTask;
            }
            catch (Exception ex)
            {
                ClientErrorHandlerExtension.LogItemCreationFailure(Log, sourceTask, "upload", ex);
                return null;
            }
        }

        /// <summary>
        /// Downloads a resource, exposes its master occurrence as the raw object, and returns the
        /// first item from DavSyncEvent.EnumerateSyncEvents, stamped with the tick and cached. With
        /// no events it returns null and objectFromService stays null.
        /// </summary>
        public override SyncItem UpdateCacheWithItemFromService(string itemAddress, FolderInfo folder, ulong changeVersionTick, out object objectFromService)
        {
            objectFromService = null;
            var calCollection = GetCalendarCollection(itemAddress);

            if (calCollection.EventsIsNullOrEmpty()) return null;
            // SingleOrDefault gives null when no master occurrence exists and throws when there
            // are several.
            var masterEvent = calCollection[0].Events.SingleOrDefault(DavSyncEvent.IsMasterOccurrence);
            objectFromService = masterEvent;
            var eventList = DavSyncEvent.EnumerateSyncEvents(this, calCollection[0].Events, itemAddress, folder);

            var eventItem = eventList.FirstOrDefault();
            if (eventItem == null) return null;

            if (changeVersionTick > 0)
            {
                eventItem.FullyUpdatedOnTick = changeVersionTick;
            }

            ItemCache.AddOrUpdate(eventItem.ProviderId, eventItem);
            return eventItem;
        }

        /// <summary>
        /// If the download finds no task, originalTask is null and CreateTask treats the call as a
        /// creation with a new GUID in the target folder.
        /// </summary>
        private SyncItem UpdateTask(string targetItemId, SyncItem sourceItem, FolderInfo targetFolder, ulong changeVersionTick, out MissingDataOptions options)
        {
            var originalTask = (Todo)GetTaskObject(targetItemId);

            return CreateTask((FTTask)sourceItem, targetFolder, changeVersionTick, out options, originalTask);
        }

        /// <summary>
        /// Downloads the resource, rebuilds a calendar with the master and the exceptions to keep,
        /// applies the source to the master or the targeted occurrence, PUTs it if anything
        /// changed, MOVEs it when the folder changed, and reloads it. Incompatible and not-found
        /// exceptions propagate; other errors are logged and give null.
        /// </summary>
        private DavSyncEvent UpdateEvent(string providerId, FTEvent sourceEvent, FolderInfo targetFolder, ulong changeVersionTick, out MissingDataOptions options)
        {
            Log.ProfilingStartLog("UpdateEvent");

            var description = "Update of Event " + providerId;
            // The fixed id is used both as the address relative to BaseUrl and as the ItemCache
            // key.
            providerId = SyncItem.FixProviderId(providerId);
            var itemAddress = providerId;
            options = null;
            // Set once the request stage starts; the generic catch uses it to say whether
            // preparation or the action itself failed.
            var started = false;
            try
            {
                string itemName;
                try
                {
                    // Path.GetFileName can throw ArgumentException for characters it rejects, so
                    // the fallback splits on slashes; "u1/cal/work/abc.ics" gives "abc.ics" either
                    // way, and the name is reused if the event moves folders.
                    itemName = Path.GetFileName(itemAddress);
                }
                catch (Exception)
                {
                    itemName = StringExtentions.SplitToElements(itemAddress, '/').Last();
                }
                var calCollection = GetCalendarCollection(itemAddress);

                // In some case destination events and even collection events can be empty. Have seen what happened in yahoo caldav server.
                if (calCollection.EventsIsNullOrEmpty()) throw new ItemNotFoundException("caldav event/task " + providerId + " not found");

                IEvent targetEvent = null;
                var iCal = new iCalendar();

                // Only the TZID of each VTIMEZONE is carried into the rebuilt calendar.
                foreach (var tzdef in calCollection[0].TimeZones)
                {
                    iCal.AddTimeZone(new iCalTimeZone { TZID = tzdef.TZID });
                }

                var cachedItem = GetSyncItemFromCache(providerId);
                // For a recurring master whose cached copy passes IsListOfExceptionsRestored
                // against the source, ResetExceptionsOnUpdate is set, which stops existing
                // exceptions from being copied below.
                if (sourceEvent.IsRecurringMaster && cachedItem != null && ((FTEvent)cachedItem).IsListOfExceptionsRestored(sourceEvent))
                {
                    sourceEvent.ResetExceptionsOnUpdate = true;
                }

                var resetExceptionsOnUpdate = sourceEvent.ResetExceptionsOnUpdate;

                var updatesMaster = sourceEvent.IsSingleOrMaster;
                // First throws when no master occurrence exists; that exception ends in the
                // generic catch and a null result. When an exception occurrence is updated,
                // targetEvent starts as null and is looked up below.
                var eventObject = calCollection[0].Events.First(DavSyncEvent.IsMasterOccurrence);
                targetEvent = updatesMaster ? eventObject : null;
                // The master counts as floating when its start has no TZID; GetRecurrenceId uses
                // this to express the occurrence date in the same form.
                var shouldBeFloating = eventObject.Start.TZID == null;
                DateTime? exceptionDate = null;
                iCalDateTime recurrenceId = null;
                if (!updatesMaster)
                {
                    exceptionDate = GetRecurrenceId(sourceEvent, shouldBeFloating);

                    recurrenceId = CalDavEventsHelper.FixICalDateTime(exceptionDate.Value, false);
                }

                iCal.Events.Add(eventObject);

                var masterHasDeletedOccurrences = updatesMaster && sourceEvent.DeletedOccurrences.HasValues;

                var recurrencePattern = eventObject.Properties.Get<RecurrencePattern>("RRULE");

                // Existing exceptions are copied unless they are being reset, and only when the
                // source is an exception or carries a recurrence.
                if (!resetExceptionsOnUpdate && (!sourceEvent.IsSingleOrMaster || sourceEvent.Recurrence?.FieldValue != null))
                {
                    var exceptions =
                        calCollection[0].Events
                            .Where(DavSyncEvent.IsModifiedOccurrence);

                    var allOccurences = sourceEvent.Recurrence.FieldValue != null
                        ? FTEvent.Occurrences(sourceEvent.Recurrence.FieldValue.First(), sourceEvent.StartDateTime.FieldValue, sourceEvent.StartTimeZone.FieldValue,
                            sourceEvent.IsAllDayEvent).ToList()
                        : new List<DateTime>();

                    sourceEvent.DeletedOccurrences.FieldValue?.ForEach(del => allOccurences.Remove(del));
                    foreach (var exception in exceptions)
                    {
                        // When the master is being written with deleted occurrences, exceptions
                        // whose RecurrenceID is among them are left out of the new calendar.
                        if (!masterHasDeletedOccurrences || !sourceEvent.DeletedOccurrences.FieldValue.Contains(exception.RecurrenceID.Value))
                        {
                            // An exception starting on a regular occurrence date with the target's
                            // summary, duration and description would be indistinguishable from
                            // that occurrence, so the update is refused.
                            if(allOccurences.Contains(exception.Start.Value)
                                && sourceEvent.Subject.FieldValue == targetEvent.Summary
                                && targetEvent.Duration == (sourceEvent.EndDateTime.FieldValue - sourceEvent.StartDateTime.FieldValue)
                                && sourceEvent.Notes.FieldValue?.AsPlainText == targetEvent.Description)
                            {
                                throw new IncompatibleCalendarEventException("Exception not compatible with caldav");
                            }

                            // The exception to edit is the one whose RecurrenceID equals the
                            // computed recurrence id; it stays in iCal and is edited there.
                            if(targetEvent == null && exception.RecurrenceID.Equals(recurrenceId))
                            {
                                targetEvent = exception;
                            }
                            iCal.Events.Add(exception);
                        }
                    }
                }

                // A second check for exception updates, this time against the master itself.
                if (sourceEvent.IsException)
                {
                    var sourceRecurrencePattern = sourceEvent.Recurrence?.FieldValue?.FirstOrDefault() ??
                            (recurrencePattern != null ? new FTRecurrencePattern(recurrencePattern) : null);

                    if (sourceRecurrencePattern != null)
                    {
                        var allOccurences =
                            FTEvent.Occurrences(sourceRecurrencePattern, eventObject.Start.Value, sourceEvent.StartTimeZone.FieldValue, sourceEvent.IsAllDayEvent)
                                .Select(x => x.ToUniversalTime())
                                .ToList();
                        sourceEvent.DeletedOccurrences.FieldValue?.ForEach(del => allOccurences.Remove(del));

                        // If the exception keeps its original start, or its new start is still a
                        // regular occurrence, and subject, duration, location and description all
                        // match the master, it would change nothing visible and is refused.
                        var exceptionOriginalDate = sourceEvent.OriginalStartDate?.FieldValue.ToUniversalTime();
                        var exceptionStartDate = sourceEvent.StartDateTime?.FieldValue.ToUniversalTime();

                        if (exceptionOriginalDate == exceptionStartDate || allOccurences.Contains(sourceEvent.StartDateTime.FieldValue.ToUniversalTime()))
                        {
                            if (sourceEvent.Subject.FieldValue == eventObject.Summary && eventObject.Duration == (sourceEvent.EndDateTime.FieldValue - sourceEvent.StartDateTime.FieldValue)
                                && eventObject.Location == sourceEvent.Location.FieldValue
                                && sourceEvent.Notes.FieldValue?.AsPlainText == eventObject.Description)
                            {
                                throw new IncompatibleCalendarEventException("Exception not compatible with caldav");
                            }
                        }
                    }
                }

                if (sourceEvent.IsSingleOrMaster) 
                {
                    // For a master the source decides floating-ness; for an exception the master's
                    // existing form is kept.
                    shouldBeFloating = sourceEvent.IsFloating;
                }

                var modifiedFields = sourceEvent.GetModifiedFields(null);
                string oldDescription;
                // If no existing exception matched, targetEvent is still null and
                // UpdateEventProperties creates a new VEVENT in iCal; the lines below give it the
                // RecurrenceID and master UID, making it a new exception.
                UpdateEventProperties(ref targetEvent, iCal, sourceEvent, shouldBeFloating, modifiedFields, out oldDescription, out options);

                started = true;
                // With no updated fields the PUT is skipped, but the folder move and reload still
                // run.
                if (options.UpdatedFields.Any())
                {
                    if (sourceEvent.IsException)
                    {
                        targetEvent.RecurrenceID = recurrenceId;
                        targetEvent.UID = eventObject.UID;
                    }

                    var serializer = new iCalendarSerializerEx(iCal);
                    var body = serializer.SerializeToString(iCal);
                    // Text rewrites applied to the serialized body; for base URLs containing the
                    // host marker checked below, all-day events get two further rewrites.
                    body = body.FixStatus().FixDTStamp().ReplaceUTCEnd().ReplaceUTCStart();
                    if (davServer.Url.BaseUrl.Contains("zoho") && sourceEvent.IsAllDayEvent)
                    {
                        body = body.FixExDateStamp();
                        body = body.FixRecurrenceId();
                    }
                    var fullUrl = davServer.Url.BaseUrl + itemAddress;

                    Func<string, HttpWebRequest> requestBuilder = b =>
                    {
                        // The true argument marks the headers as those of an update.
                        var headers = davServer.Requests.FormatHeaders(DavMethods.PUT, b, true, false, true);
                        return davServer.Requests.FormatWebRequest(fullUrl, DavMethods.PUT, "text/calendar", Encoding.UTF8, b, headers);
                    };
                    var req = requestBuilder(body);

                    var res = RequestExecutionManager.ExecuteRequestSafellyPlus(() =>
                    {
                        req.GetResponse().Close();
                        Log.Debug(new AbstractLogMessageGenerator(() => string.Format("Executed request: {0}", description)));
                        return targetEvent;
                    }, restoreRequestBody: RequestExecutionManager.RestoreLongFieldMethod("Description", oldDescription, n =>
                    {
                        targetEvent.Description = n;
                        var bodyReduced = serializer.SerializeToString(iCal);
                        req = requestBuilder(bodyReduced);
                    }, options, SyncItem.SyncItemNotesIndex, description),
                        targetDescription: description, targetItemBody: body);
                    if (res == null)
                    {
                        return null;
                    }
                }
                var previousFolder = targetFolder;
                // Only a single event or a master can change folders; the first source folder is
                // resolved through the cache and compared by PrimaryId.
                if (sourceEvent.IsSingleOrMaster && sourceEvent.Folders != null)
                {
                    targetFolder = GetFolderFromCache(sourceEvent.Folders.FirstOrDefault(), true);
                    if (previousFolder.PrimaryId != targetFolder.PrimaryId) // changed folder
                    {
                        // The new path keeps the existing file name; after a successful MOVE
                        // itemAddress follows the resource so the reload reads from its new
                        // location, while a failed MOVE returns null.
                        var newUrl = MakeItemPath(targetFolder.PrimaryId, itemName, false);
                        var result = davServer.Requests.ExecuteWebRequest(davServer.Url.BaseUrl + itemAddress, DavMethods.MOVE, string.Empty, Encoding.UTF8,
                            true, newUrl, "MOVE EVENT");
                        if (!result) return null;
                        itemAddress = newUrl;
                    }
                }

                if (AvoidReloadsForNonSyncScenarios)
                {
                    return new DavSyncEvent(itemAddress, exceptionDate);
                }

                // The reload builds the parent item; IsWellConstructed != true also covers a null
                // item when the download gave no events.
                var calWithNewEvents = GetCalendarCollection(itemAddress);
                var davSyncParent = DavSyncEvent.EnumerateSyncEvents(this, calWithNewEvents[0].Events, itemAddress, targetFolder).FirstOrDefault();
                var davEventItem = davSyncParent;
                if (davEventItem?.IsWellConstructed != true) return null;

                if (changeVersionTick > 0)
                {
                    davEventItem.FullyUpdatedOnTick = changeVersionTick;
                }

                // A master takes missing data from the source; an exception update keeps the
                // cached parent's missing data and reapplies it.
                if (sourceEvent.IsSingleOrMaster)
                {
                    davEventItem.SetMissingData(sourceEvent, null);
                }
                else if (cachedItem != null)
                {
                    davEventItem.MissingData = cachedItem.MissingData;
                    davEventItem.ReapplyMissingData();
                }

                ItemCache.AddOrUpdate(davEventItem.ProviderId, davEventItem);

                // For an exception, the occurrence item is built from the reloaded calendar, takes
                // the parent's UpdatedDate when its own is unset, is cached as well, and is what
                // the method returns.
                if (sourceEvent.IsException)
                {
                    var updatedExceptionItem = calWithNewEvents[0].Events.Where(DavSyncEvent.IsModifiedOccurrence)
                            .SingleOrDefault(x => x.RecurrenceID.Equals(recurrenceId));
                    davEventItem = new DavSyncEvent(this, updatedExceptionItem, targetFolder, itemAddress, AccountDescription, davSyncParent);
                    if (!davEventItem.IsWellConstructed) return null;
                    if (davEventItem.UpdatedDate == DateTime.MinValue) davEventItem.UpdatedDate = davSyncParent.UpdatedDate;
                    if (changeVersionTick > 0)
                    {
                        davEventItem.FullyUpdatedOnTick = changeVersionTick;
                    }

                    davEventItem.SetMissingData(sourceEvent, options);
                    ItemCache.AddOrUpdate(davEventItem.ProviderId, davEventItem);
                }
                return davEventItem;
            }
            catch (WebException ex)
            {
                // The server's error body, when there is one, is read so the failure log contains
                // it.
                string msg = null;
                if (ex.Response != null)
                {
                    using (var sr = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        msg = sr.ReadToEnd();
                    }
                }
                ClientErrorHandlerExtension.LogItemCreationFailure(Log, sourceEvent, "upload", ex, msg);
                return null;
            }
            catch (IncompatibleCalendarEventException)
            {
                throw;
            }
            catch (ItemNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // An illegal-characters error comes from a malformed item address, so a short
                // message replaces the full exception log.
                if (ex is ArgumentException && ex.Message.IndexOf("Illegal characters in path", StringComparison.Ordinal) >= 0)
                {
                    Log.Error("Malformed item address on '" + description + "'");
                }
                else
                {
                    Log.ErrorException((started ? "Action" : "Preparation for action") + " '" + description + "' failed with exception:", ex);
                }

                ClientErrorHandlerExtension.LogItemCreationFailure(Log, sourceEvent, "upload", ex);
                return null;
            }
            finally
            {
                Log.ProfilingEndLog("UpdateEvent");
            }
        }

        private void UpdateEventProperties(ref IEvent destinationEvent, iCalendar iCal, FTEvent sourceEvent, bool shouldBeFloating, IReadOnlyCollection<int> modifiedFields,
            out string oldDescription, out MissingDataOptions options)
        {
            // Supplies the notes length limit from the request manager's settings to the static
            // overload.
            UpdateEventProperties(ref destinationEvent, iCal, sourceEvent, shouldBeFloating, modifiedFields, RequestExecutionManager.Settings.MaxNotesLength, out oldDescription,
                out options);
        }

        /// <summary>
        /// Creates the event when destinationEvent is null, stamping Created and taking the source
        /// UID if any, or else stamps LastModified and raises SEQUENCE by one, e.g. 3 to 4. Notes
        /// apply when new or when the notes index is modified; other properties only when new or
        /// when the subject index is modified.
        /// </summary>
        private static void UpdateEventProperties(ref IEvent destinationEvent, iCalendar iCal, FTEvent sourceEvent, bool shouldBeFloating,
            IReadOnlyCollection<int> modifiedFields, int maxNotesLength, out string oldDescription, out MissingDataOptions options)
        {
            sourceEvent.ResetUpdatedFields(); // we actually don't want any outside updates to exist

            options = MissingDataOptions.GetNew();

            var isNew = destinationEvent == null;

            if (destinationEvent == null)
            {
                destinationEvent = iCal.Create<Event>();
                destinationEvent.Created = new iCalDateTime(DateTime.UtcNow);
                var newEvent = destinationEvent;
                sourceEvent.IcalUid.MatchSome(some => newEvent.UID = some);
            }
            else
            {
                destinationEvent.LastModified = new iCalDateTime(DateTime.UtcNow);
                destinationEvent.Sequence = destinationEvent.Sequence + 1;
            }

            // Captured before any change so the restore callback in the callers can put back or
            // shorten this value.
            oldDescription = destinationEvent.Description;
            if (isNew || modifiedFields.Contains(SyncItem.SyncItemNotesIndex))
            {
                if (sourceEvent.Notes.FieldHasValue)
                {
                    bool missedSomeData;
                    var valueToSet = sourceEvent.Notes.AsPlainTextMax(maxNotesLength, out missedSomeData).TextToVariables();
                    // A new event starts without a description, so any value that differs from it
                    // is applied and recorded as an updated field.
                    if (!EqualityHelper.StringEquals(valueToSet, oldDescription))
                    {
                        sourceEvent.AddUpdatedField("Notes", destinationEvent.Description, valueToSet);
                        destinationEvent.Description = valueToSet;
                        options.UpdatedFields.Add(SyncItem.SyncItemNotesIndex);
                    }
                    if (missedSomeData)
                    {
                        options.MissedFields.Add(SyncItem.SyncItemNotesIndex);
                    }
                }
            }

            // An unmodified existing event keeps its core properties; only its alarms are adjusted
            // before the method returns.
            if (!isNew && !modifiedFields.Contains(SyncItem.SyncItemSubjectIndex))
            {
                // best we can do is adding snooze alarms, if such exist
                destinationEvent.Alarms.FixEventAlarmsBeforeSynchronization();
                return;
            }

            if (UpdateEventPropertiesCoreData(destinationEvent, iCal, sourceEvent, shouldBeFloating, isNew))
            {
                options.UpdatedFields.Add(SyncItem.SyncItemSubjectIndex);
            }
        }

        /// <summary>
        /// Lists each folder separately; a folder whose REPORT fails is logged and added to
        /// FailedItemFetchForFolders, and the remaining folders are still listed.
        /// </summary>
        protected List<BatchEntry> FindItemsInFolders(IEnumerable<FolderInfo> folders)
        {
            var result = new List<BatchEntry>();
            foreach (var folder in folders)
            {
                try
                {
                    result.AddRange(ReportFolderItems(folder));
                }
                catch (Exception ex)
                {
                    Log.ErrorException(string.Format("Failed to get {2} items from folder [{0}] on {1}. Its items should be reported as unchanged.", folder.DisplayName, AccountDescription, ItemType), ex, ExtraErrorInfoCreator.GetExtraErrorInfo(GetType().Name, ex, ExtraErrorKeyword.FindItemsInFolders, null, "FindItemsInFolders"));
                    FailedItemFetchForFolders.Add(folder);
                }
            }

            return result;
        }

        protected IEnumerable<TSyncItem> FetchItemsByFoldersInternal<TSyncItem>(List<FolderInfo> folders, Func<BatchEntry, TSyncItem> itemConverter)
            where TSyncItem : class
        {
            // Cleared first, so after the call the list names only the folders that failed in this
            // fetch.
            FailedItemFetchForFolders.Clear();
            Log.ProfilingStartLog(ClientDescription + "_FetchFromService");

            var itemIds = FindItemsInFolders(folders);
            var idsCount = itemIds.Count;

            Log.ProfilingEndLog(ClientDescription + "_FetchFromService", string.Format("{0} ids fetched for {1}s", idsCount, ItemType));

            // With no ids, the multiget request is skipped entirely.
            if (itemIds.Count <= 0)
            {
                return Enumerable.Empty<TSyncItem>();
            }

            return FetchItemsInternal(itemIds, LoadPropertiesForItems, itemConverter);
        }

        /// <summary>
        /// Loads the bodies of many entries with one calendar-multiget REPORT against the
        /// collection root, falling back to WorkingUrl when no XML comes back. Each returned entry
        /// becomes a Success response, or InternalError when its body is empty.
        /// </summary>
        protected ResponseCollection<BatchEntry> LoadPropertiesForItems(IEnumerable<BatchEntry> items)
        {
            ResponseCollection<BatchEntry> result = new ResponseCollection<BatchEntry>() { ErrorCode = ResponseResult.Success };

            // Duplicate ItemIds are collapsed first, which also keeps ToDictionary from throwing
            // on a repeated key.
            var idToEntry = items.DistinctBy(x => x.ItemId).ToDictionary(x => x.ItemId, x => x);
            try
            {
                var requestBody = GetMultigetRequestBody(idToEntry.Values.Select(x => x.ItemId));
                var folderBasePath = davServer.Url.UserPrincipal.Equals(davServer.Url.RootCollectionID)
                    ? davServer.Url.BaseUrl + davServer.Url.UserPrincipal + "/"
                    : davServer.Url.BaseUrl + davServer.Url.UserPrincipal + "/" + davServer.Url.RootCollectionID + "/";

                // Base URLs containing this host marker get an extra "events/" segment for the
                // multiget target.
                if (folderBasePath.Contains("zoho"))
                {
                    folderBasePath += "events/";
                }

                var xmlDocument = davServer.Requests.GetWebResponseXml(folderBasePath, DavMethods.REPORT, "application/xml; charset='UTF-8'", Encoding.UTF8, null, requestBody,
                    "Retrieving items in batches by " + idToEntry.Count, true, false, System.Threading.CancellationToken.None, false);

                if (xmlDocument == null)
                {
                    xmlDocument = davServer.Requests.GetWebResponseXml(davServer.Url.WorkingUrl.ToString(), DavMethods.REPORT,
                        "application/xml; charset='UTF-8'", Encoding.UTF8, null, requestBody, "Retrieving items in batches by " + idToEntry.Count, true, false,
                        System.Threading.CancellationToken.None, false);
                }


                if (xmlDocument == null)
                {
                    var lastErrorMessage = RequestExecutionManager.LastExceptionMessage;
                    throw new KeywordBaseException("Failed to retrieve batch of items. Reason: " + (string.IsNullOrEmpty(lastErrorMessage) ? "<unspecified>" : lastErrorMessage), "Failed to retrieve batch of items", 
                        ExtraErrorKeyword.FindItemsInFolders);
                }

                // Links each ".ics" href in the response to its entry and fills the entry body
                // from the calendar-data element.
                var fileNameSelector = new XmlToBatchEntriesSelector(".ics", "calendar-data");

                foreach (BatchEntry entry in fileNameSelector.LinkToEntries(xmlDocument, idToEntry))
                {
                    result.Add(new Response<BatchEntry>()
                    {
                        ErrorCode = string.IsNullOrEmpty(entry.ItemBody) ? ResponseResult.InternalError : ResponseResult.Success, // there isn't support for server errors for individual items
                        Item = entry
                    });
                }

                return result;
            }
            catch (UnauthorizedAccessToServiceException)
            {
                // Authorization and availability failures propagate so the caller can stop the
                // whole run; any other failure becomes per-entry error responses.
                throw;
            }
            catch (ServiceUnavailableException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Debug(new AbstractLogMessageGenerator(() => ex.Message));
                result.ErrorCode = ResponseResult.InternalError;
                // With several entries each one is marked ItemDataInvalid, with a single entry
                // InternalError; e.g. five entries give five ItemDataInvalid responses under an
                // overall InternalError.
                var errorCode = idToEntry.Count > 1 ? ResponseResult.ItemDataInvalid : ResponseResult.InternalError;
                result.AddRange(idToEntry.Values.Select(x => new Response<BatchEntry>
                {
                    ErrorCode = errorCode,
                    Item = x 
                }));

                return result;
            }
        }

        private static bool UpdateEventPropertiesCoreData(IEvent destinationEvent, iCalendar iCal, FTEvent sourceEvent, bool shouldBeFloating, bool isNew)
        {
            // The non-short-circuit | makes every updater run even after an earlier one has
            // reported a change; the result is true when any of them changed something.
            return destinationEvent.UpdateSingleProps(sourceEvent) | destinationEvent.UpdateDateTimes(iCal, sourceEvent, shouldBeFloating) | destinationEvent.UpdateAttendees(sourceEvent) |
                destinationEvent.UpdateDeletedOccurrences(sourceEvent) | destinationEvent.UpdateRecurrence(sourceEvent) | destinationEvent.UpdateCategories(sourceEvent) | destinationEvent.UpdateAlarms(sourceEvent, iCal, isNew);
        }

        /// <summary>
        /// Expresses the exception's original start in the same form as the master. For a floating
        /// master, a UTC 14:00 start with a zone two hours ahead gives 16:00 local; for a zoned
        /// master, an unspecified 09:00 with no zone is taken as 09:00 UTC.
        /// </summary>
        private static DateTime GetRecurrenceId(FTEvent sourceEvent, bool currentMasterIsFloating)
        {
            var currentRecurrenceId = currentMasterIsFloating
                ? (sourceEvent.OriginalStartDate.FieldValue.Kind == DateTimeKind.Utc
                    ? (sourceEvent.StartTimeZone.FieldHasValue && sourceEvent.StartTimeZone.FieldValue != null
                        ? TimeZoneInfo.ConvertTimeFromUtc(sourceEvent.OriginalStartDate.FieldValue, sourceEvent.StartTimeZone.FieldValue)
                        : sourceEvent.OriginalStartDate.FieldValue.ToLocalTime())
                    : sourceEvent.OriginalStartDate.FieldValue)
                : (sourceEvent.OriginalStartDate.FieldValue.Kind == DateTimeKind.Utc
                    ? sourceEvent.OriginalStartDate.FieldValue
                    : sourceEvent.StartTimeZone.FieldHasValue && sourceEvent.StartTimeZone.FieldValue != null
                        ? TimeZoneInfo.ConvertTimeToUtc(sourceEvent.OriginalStartDate.FieldValue, sourceEvent.StartTimeZone.FieldValue)
                        : DateTime.SpecifyKind(sourceEvent.OriginalStartDate.FieldValue, DateTimeKind.Utc));
            return currentRecurrenceId;
        }

        #endregion

        #region helper member(s)

        /// <summary>
        /// Resolves batch operations to the items currently on the server. Operations whose first
        /// folder is not cached get an error; the rest are grouped by folder, listed, loaded and
        /// converted, and each result gets the item or null plus an exception. Results keep the
        /// order of source.
        /// </summary>
        private List<SyncItemBatchOperationResult> BatchSelectItemsImpl(List<SyncItemBatchOperation> source, bool ignoreMissing = false)
        {
            // select only items, that have a folder id already set
            Exception noParentFolderException = null;
            var gathered = source.Select(bo =>
            {
                var item = bo.Item;
                var result = new SyncItemBatchOperationResult() { Operation = bo.Operation, ItemId = item.ProviderId };
                var folderFirst = item.Folders?.FirstOrDefault();
                var cachedFolder = folderFirst == null ? null : GetFolderFromCache(folderFirst);
                if (cachedFolder != null)
                {
                    result.Item = item;
                }
                else
                {
                    // A single exception instance is created on first need and shared by every
                    // operation without a known folder.
                    result.Exception = noParentFolderException ?? (noParentFolderException = new Exception("Parent folder is not set!"));
                }

                return new { OperationResult = result, ParentFolder = cachedFolder };
            }).ToList();

            // Lazy creates each shared exception at most once, and only if some result needs it.
            var notFoundException = new Lazy<Exception>(() => new ItemNotFoundException("4"));
            var wellConstructedException = new Lazy<Exception>(() => new Exception("Not well constructed item"));

            foreach (var uniqueFolderSelection in gathered.Where(x => x.OperationResult.Exception == null).GroupBy(x => x.ParentFolder.PrimaryId))
            {
                try
                {
                    var entrySelectors = new HashSet<string>(
                        uniqueFolderSelection.Select(x => x.OperationResult)
                                             .Select(x => SyncItem.FixProviderId(x.Item.ProviderId)));

                    var folder = uniqueFolderSelection.First().ParentFolder;
                    var onlyFolder = new List<FolderInfo>() { folder };

                    // An entry is kept when its href contains any fixed provider id as a
                    // substring, e.g. id "u1/cal/work/a.ics" matches href
                    // "/dav/u1/cal/work/a.ics".
                    var batchEntriesFromFolder = ReportFolderItems(folder).Where(x => entrySelectors.Any(id => x.ItemId.Contains(id))).ToList();
                    // With nothing found, ignoreMissing leaves items null without an exception;
                    // otherwise the throw reaches the catch below, which sets the exception on
                    // every operation in the group.
                    if (batchEntriesFromFolder.Count == 0)
                    {
                        if (ignoreMissing)
                        {
                            foreach (var errorItem in uniqueFolderSelection.Select(x => x.OperationResult))
                            {
                                errorItem.Item = null;
                            }

                            continue;
                        }
                        else
                        {
                            throw new ItemNotFoundException("3");
                        }
                    }

                    // ToDictionary throws if two converted items share a ProviderId, and the catch
                    // below then fails the whole group.
                    var items =
                        FetchItemsInternal(batchEntriesFromFolder, LoadPropertiesForItems, CreateConverter(onlyFolder))
                            .SelectMany(x => x.AsEnumerable()).ToDictionary(x => x.ProviderId, x => x);

                    foreach (var resultEntry in uniqueFolderSelection.Select(x => x.OperationResult))
                    {
                        SyncItem item;
                        // Results are matched by the operation's original ItemId against the
                        // ProviderId of the converted items.
                        if (!items.TryGetValue(resultEntry.ItemId, out item) || item == null)
                        {
                            resultEntry.Item = null;
                            resultEntry.Exception = notFoundException.Value;
                        }
                        else if (!item.IsWellConstructed)
                        {
                            resultEntry.Item = null;
                            resultEntry.Exception = item.CreationException ?? wellConstructedException.Value;
                        }
                        else
                        {
                            resultEntry.Item = item;
                        }
                    }
                }
                catch (Exception ex)
                {
                    foreach (var resultEntry in uniqueFolderSelection.Select(x => x.OperationResult))
                    {
                        resultEntry.Exception = ex;
                        resultEntry.Item = null;
                    }

                    // silently swallow exceptions here, let the consumer check Item for null and
                    // Exception for the actual problem
                }
            }

            return gathered.Select(x => x.OperationResult).ToList();
        }

        /// <summary>
        /// some checks and error avoidance for events that have equal ICalUIds on PUT.
        /// </summary>
        private void PreInsertImpl(List<SyncItemBatchOperation> source)
        {
            // tasks currently don't have an icaluid
            if (ItemType != ItemType.Event) return;

            // select only items, that will have a unique ProviderId (i.e. filename) based on path and existing
            // ICalUId

            var prematureInserts = new List<SyncItemBatchOperation>();
            for (var i = 0; i < source.Count; i++)
            {
                var evt = source[i].Item as FTEvent;

                if(evt != null)
                {
                    var icalUid = evt.IcalUid.ValueOr("");
                    if (!string.IsNullOrEmpty(icalUid))
                    {
                        // A cached event with the same UID means the UID is in use, so a new GUID
                        // is assigned at once and the operation is not checked against the server.
                        var existing = ItemCache.FirstOrDefault(x => (x as FTEvent)?.IcalUid.ValueOr("") == icalUid);
                        if (existing != null)
                        {
                            Log.Debug("[PreInsertImpl] Setting different ICalUId for item with id " + evt.IcalUid.ToString() + ", since item " + existing.GetDescriptor() + " already exists");
                            evt.IcalUid = Option.Some(Guid.NewGuid().ToString());
                        }
                        else
                        {
                            // No cached owner for this UID, so the server must be asked; the
                            // operation is queued for the lookup below.
                            prematureInserts.Add(source[i]);
                        }
                    }
                }
            }

            prematureInserts.ForEach(x =>
            {
                // The provider id becomes the path the event would get, so BatchSelectItemsImpl
                // can match it against the folder listing.
                x.Item.ProviderId = MakeItemPath(x.Item.Folders.FirstOrDefault()?.PrimaryId, (x.Item as FTEvent)?.IcalUid.ValueOr(""), true);
            });

            // retrieve possibly existing items from the service
            var selected = BatchSelectItemsImpl(prematureInserts, true);

            // fix duplicates based on ICalUId by generating new ICalUIds. this isn't a solution, since
            // the servers don't allow for duplicate ICalUIds
            for (var i = 0; i < prematureInserts.Count; i++)
            {
                // selected lines up with prematureInserts by index because BatchSelectItemsImpl
                // returns results in input order; a found item means the UID already exists on the
                // server.
                if (selected[i].Item != null && selected[i].Exception == null)
                {
                    var item = prematureInserts[i].Item as FTEvent;
                    Log.Debug("[PreInsertImpl] Setting different ICalUId for item with id " + item.IcalUid.ToString() + ", since item " + selected[i].Item.GetDescriptor() + " already exists");
                    item.IcalUid = Option.Some(Guid.NewGuid().ToString());
                    // The provider id derived from the old UID is cleared along with the UID
                    // change.
                    item.ProviderId = "";
                }
            }
        }

        /// <summary>
        /// Multiget body asking for the ETag and full calendar data of every listed href.
        /// </summary>
        private string GetMultigetRequestBody(IEnumerable<string> source)
        {
            var bodyBegin = "<c:calendar-multiget xmlns:d='DAV:' xmlns:c='urn:ietf:params:xml:ns:caldav'>" + Environment.NewLine +
                            "<d:prop>" + Environment.NewLine +
                            "<d:getetag/>" + Environment.NewLine +
                            "<c:calendar-data/>" + Environment.NewLine +
                            "</d:prop>" + Environment.NewLine;

            const string bodyEnd = "</c:calendar-multiget>";
            return CreateMultigetRequestBody(source, bodyBegin, bodyEnd);
        }

        /// <summary>
        /// Returns a function that parses one BatchEntry into an AdvancedEntry and converts it into
        /// events or a task for the client's type; the parent folder is looked up by ParentFolderId
        /// among the given folders and is null when absent. Any other type yields nothing.
        /// </summary>
        private Func<BatchEntry, IEnumerable<SyncItem>> CreateConverter(List<FolderInfo> folders)
        {
            var itemType = (DavItems)ItemType;
            Func<string, FolderInfo> folderGetter = (folderId) => folders.FirstOrDefault(f => f.PrimaryId == folderId);
            switch (itemType)
            {
            case DavItems.VEVENT:
                return batchEntry => { return EnumerateSyncEvents(AdvancedEntry.FromBatchEntry(batchEntry, this), folderGetter.Invoke(batchEntry.ParentFolderId)); };

            case DavItems.VTODO:
                return batchEntry => { return EnumerateSyncTasks(AdvancedEntry.FromBatchEntry(batchEntry, this), folderGetter.Invoke(batchEntry.ParentFolderId)); };

            default: return batchEntry => Enumerable.Empty<SyncItem>();
            }
        }

        /// <summary>
        /// Only the events of the first calendar in the collection are adjusted; organizer and
        /// attendee URIs go through GetFixedMailTo, and an empty or null collection is returned as
        /// it is.
        /// </summary>
        internal IICalendarCollection FixDeserializedCollection(IICalendarCollection source)
        {
            if (source.EventsIsNullOrEmpty()) return source;

            foreach (var obj in source[0].Events)
            {
                var organizer = obj.Organizer;
                if (organizer?.Value != null)
                {
                    organizer.Value = GetFixedMailTo(organizer.Value);
                }
                foreach (var ei in obj.Attendees)
                {
                    ei.Value = GetFixedMailTo(ei.Value);
                }
            }
            return source;
        }

        #region CALENDAR

        /// <summary>
        /// Creates a collection with MKCALENDAR under a new GUID id and returns its FolderInfo; any
        /// failure, including a rejected request, is logged and yields null, except the two checks
        /// before the try, which throw.
        /// </summary>
        private FolderInfo CreateCalendar(FolderInfo folderToInsert)
        {
            if (!IsFolderCreationSupported)
                throw new NotSupportedException("Folder creation for this client is not supported.");

            if (String.IsNullOrEmpty(davServer.Url.UserPrincipal))
            {
                Log.Error("caldav user id is invalid.");
                throw new Exception("caldav user id is invalid.");
            }

            var newId = Guid.NewGuid().ToString();
            var folderName = folderToInsert.DisplayName;
            
            var timeZone = folderToInsert.TimeZone;
            if (string.IsNullOrEmpty(timeZone) || !TimeZoneConverter.IsOlsonTimeZone(timeZone))
            {
                timeZone = "US-Eastern";
            }

            // The component set holds the client's type, e.g. VTODO for a task client, so the new
            // collection accepts only that kind of item.
            var body = "<C:mkcalendar xmlns:D='DAV:' xmlns:C='urn:ietf:params:xml:ns:caldav'>" + Environment.NewLine +
                       "<D:set>" + Environment.NewLine +
                       "<D:prop>" + Environment.NewLine +
                       "<D:displayname>" + folderName.RepairCalendarName() + "</D:displayname>" + Environment.NewLine +
                       "<C:calendar-description xml:lang='en'>Calendar restricted to events.</C:calendar-description>" +
                       Environment.NewLine +
                       "<C:supported-calendar-component-set>" + Environment.NewLine +
                       "<C:comp name='" + (DavItems)ItemType + "'/>" + Environment.NewLine +
                       "</C:supported-calendar-component-set>" + Environment.NewLine +
                       "</D:prop>" + Environment.NewLine +
                       "</D:set>" + Environment.NewLine +
                       "</C:mkcalendar>";
            try
            {
                var fullUrl = davServer.Url.BaseUrl + MakeFolderPath(newId);
                var description = string.Format("{0} of folder {1}", "Creation", folderName);
                // A rejected MKCALENDAR throws, and the catch below turns that into a logged
                // failure and a null result.
                if (!davServer.Requests.ExecuteWebRequest(fullUrl, DavMethods.MKCALENDAR, "application/xml; charset='utf-8'", Encoding.UTF8, false, body, description))
                {
                    throw new KeywordBaseException(string.Format("Failed to create folder '{0}'", folderName), "Failed to create folder", ExtraErrorKeyword.CreateFolder);
                }

                // The new folder keeps the requested IsDefault and GlobalId and is owned by the
                // user; it is added to the cache only when the cache is loaded.
                var entry = new FolderInfo((FolderType)ItemType, folderName, newId, null, null, folderToInsert.IsDefault, false, AccessRights.Owner, folderToInsert.GlobalId);
                folderCache?.Add(entry);
                return entry;
            }
            catch (Exception ex)
            {
                Log.ErrorException(string.Format("Failed to create Calendar with name '{0}'", folderToInsert.DisplayName), ex,
                    ExtraErrorInfoCreator.GetExtraErrorInfo(GetType().Name, ex, ExtraErrorKeyword.CreateCalendar, null, "CreateCalendar"));
            }
            return null;
        }
        #endregion

        #region FixOrganizer

        /// <summary>
        /// Turns a mailto URI that carries a principal path into a relative URI, e.g.
        /// "mailto:/principals/u1/" becomes "/principals/u1/". Other values are returned unchanged,
        /// as is the original when building the new URI throws.
        /// </summary>
        private Uri GetFixedMailTo(Uri value)
        {
            if (value == null) return value;
            var valueString = value.OriginalString;
            try
            {
                if (valueString.StartsWith("mailto:") && valueString.Contains("/principal"))
                {
                    return new Uri(valueString.Replace("mailto:", string.Empty), UriKind.Relative);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorException("Unable to fix organizer", ex, ExtraErrorInfoCreator.GetExtraErrorInfo(GetType().Name, ex, ExtraErrorKeyword.GetFixedMailTo, null, "GetFixedMailTo"));
            }
            return value;
        }

        /// <summary>
        /// Parsed form of one BatchEntry: the address relative to BaseUrl, the first calendar of
        /// the body (null when parsing failed or the entry is a delete), the raw body and the
        /// delete flag.
        /// </summary>
        private struct AdvancedEntry
        {
            public readonly string Address;
            public readonly IICalendar Calendar;
            public readonly string Body;
            public bool IsDelete { get; }

            public static AdvancedEntry FromBatchEntry(BatchEntry entry, CalDavClient client)
            {
                // The leading character is dropped, then a "dav/" or "caldav/" prefix:
                // "/dav/u1/cal/a.ics" gives "u1/cal/a.ics" and "/caldav/u1/a.ics" gives
                // "u1/a.ics".
                var address = entry.ItemId.Remove(0, 1);

                if (address.StartsWith("dav")) address = address.Remove(0, 4);
                if (address.StartsWith("caldav")) address = address.Remove(0, 7);

                IICalendar iCalendar = null;
                // Delete entries are never parsed, and a parse failure leaves Calendar null while
                // the body is still kept.
                if (!entry.IsDelete)
                {
                    try
                    {
                        IICalendarCollection collection = DeserializeCollection(entry.ItemBody);
                        iCalendar = client.FixDeserializedCollection(collection)?[0];
                    }
                    catch (Exception)
                    {
                        // some items can only be deleted, but for compatibility we do not know that at this point
                        // in those cases, the body will be empty
                        // thus we just continue
                    }
                }
                return new AdvancedEntry(address, iCalendar, entry.IsDelete, entry.ItemBody);
            }

            private AdvancedEntry(string address, IICalendar calendar, bool isDelete, string body)
            {
                Address = address;
                Calendar = calendar;
                IsDelete = isDelete;
                Body = body;
            }

            private static IICalendarCollection DeserializeCollection(string serialized)
            {
                bool sanitize = false;
                // Uses FixCalendarsCollection with false and deserializes with the negated flag,
                // unlike the single-item GET path.
                string fixedCollection = serialized.FixCalendarsCollection(sanitize);
                return new iCalendarSerializerEx().Deserialize(fixedCollection, !sanitize) as IICalendarCollection;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Enumerates events
        /// </summary>
        /// <param name="entry">Dav sync event data</param>
        /// <param name="folder">Folder</param>
        /// <returns>Available Sync Items</returns>
        private IEnumerable<SyncItem> EnumerateSyncEvents(AdvancedEntry entry, FolderInfo folder)
        {
            // Passes null events when parsing failed, together with the delete flag and the raw
            // body, so deleted or unparsable resources can still be reported.
            return DavSyncEvent.EnumerateSyncEvents(this, entry.Calendar?.Events, entry.Address, folder, entry.IsDelete, entry.Body);
        }

        private IEnumerable<SyncItem> EnumerateSyncTasks(AdvancedEntry entry, FolderInfo folder)
        {
            var task = new DavSyncTask(entry.Address, entry.Calendar?.Todos[0], folder, this, entry.IsDelete);
            yield return task;
        }

        /// <summary>
        /// Appends one href line per id between the given opening and closing parts; ids "a.ics"
        /// and "b.ics" give bodyBegin, "&lt;d:href&gt;a.ics&lt;/d:href&gt;",
        /// "&lt;d:href&gt;b.ics&lt;/d:href&gt;" and bodyEnd, each href on its own line.
        /// </summary>
        protected string CreateMultigetRequestBody(IEnumerable<string> source, string bodyBegin, string bodyEnd)
        {
            var hrefItemFormatString = "<d:href>{0}</d:href>" + Environment.NewLine;
            var requestBodyBuilder = new StringBuilder(bodyBegin);
            foreach (var item in source)
            {
                requestBodyBuilder.Append(string.Format(hrefItemFormatString, item));
            }

            requestBodyBuilder.Append(bodyEnd);

            return requestBodyBuilder.ToString();
        }
    }
}
