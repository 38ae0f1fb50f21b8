/*
 * Drives the role's configuration web page inside an embedded browser. InitializeAsync wires the
 * browser events, registers a script object named "configView", and opens a REST connection to the
 * role's own service. On browser start, and again when another client changes the role's specific
 * data, LoadHtmlAsync fetches the page, either as a zip from the role's file cache or as inline
 * HTML. When a frame finishes loading, RefreshAsync gives the page its context and the stored
 * configuration JSON, and Save reads the JSON back into the role's specific XML. The
 * _semaphoreSlim lets only one page load run at a time.
 */
using System;
using System.Threading.Tasks;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.Entities;
using System.Windows;
using Lantedor.Sdk.Rest.Client.Connection;
using Lantedor.Sdk.Rest.Client.Helpers;
using Lantedor.Sdk.Rest.Role;
using Lantedor.Synergis.Common.Enumerations;
using Lantedor.Synergis.Common.Interfaces.DatastoreProxy.EventArgs;
using Lantedor.Windows.Controls.WebBrowsers;
using Path = System.IO.Path;
using Lantedor.Sdk.Rest.Client.Role;
using System.IO.Compression;
using System.Threading;
using Lantedor.Sentinel.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lantedor.Sdk.Rest.RolePlugin.Configuration
{
    public class RestRolePropertyPresenter : DependencyObject
    {
        private readonly Debouncer m_debouncerLoadHtml;
        private Guid m_loadedHtmlFileId = Guid.Empty;
        private string m_loadedHtmlStartPage = "";
        private SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1);
        
        public RestRolePropertyPresenter()
        {
            // The debounced action blocks on LoadHtmlAsync, so each debounced run waits until its
            // load finishes.
            m_debouncerLoadHtml = new Debouncer(true, () =>
            {
                LoadHtmlAsync().GetAwaiter().GetResult();
            }, 500, 10000);
        }

        private IDatastoreProxy Proxy { get; set; }
        /// <summary>
        /// Only the entity-invalidation handler is removed; the browser handlers stay attached.
        /// </summary>
        public void Dispose()
        {
            if (Proxy != null)
            {
                Proxy.EntityManager.EntityInvalidated -= OnProxyEntityInvalidated;
            }
        }

        public async Task InitializeAsync(RestRolePropertyView view, IDatastoreProxy proxy, IBORole boRole)
        {
            Proxy = proxy;
            m_role = boRole;
            m_view = view;

            // The script object is registered before the browser events are hooked, so it is in
            // place before the page is loaded.
            m_viewJsObject = new ViewJsObject(view.Browser, this);
            view.Browser.JavascriptObjectRepositoryRegister("configView", m_viewJsObject);
            view.Browser.BrowserInitialized += OnBrowserInitialized;
            view.Browser.FrameLoadEnd += OnBrowserFrameLoadEnd;
            

            // Each presenter gets its own REST service instance. Its URL and local token build the
            // connection that later downloads the zipped page.
            string uniqueInstanceId = Guid.NewGuid().ToString();
            m_restService = new RestService();
            await m_restService.InitializeProxyWrapperAsync(null, null, proxy, uniqueInstanceId, false);
            m_restConnection = new RestConnection(m_restService.GetUrl(false), m_restService.LocalToken);

            
            // Hooked last, so a remote change can trigger a reload only once m_restConnection
            // exists.
            Proxy.EntityManager.EntityInvalidated += OnProxyEntityInvalidated;
        }
        
        private void OnBrowserInitialized(object sender, EventArgs e)
        {
            LoadHtmlAsync().FireAndForget();
        }

        private void OnBrowserFrameLoadEnd(object sender, EventArgs e)
        {
            // From here on RefreshAsync stops returning early, and every later frame load pushes
            // the configuration to the page again.
            m_htmlReady = true;
            RefreshAsync();
        }

        private void OnProxyEntityInvalidated(object sender, EntityInvalidatedEventArgs e)
        {
            // Local updates are ignored, so this client's own saves do not reload the page. Only a
            // remote update to this role that carries the specific-data flag triggers a reload,
            // and the loop stops at the first such update.
            if (e.IsLocalUpdate == false)
            {
                foreach (var eventUpdateData in e.Updates)
                {
                    if (eventUpdateData.EntityGuid == m_role.EntityGuid && eventUpdateData.IsFlagSet(ValidFlags.SpecificData))
                    {
                        m_debouncerLoadHtml.Trigger();
                        break;
                    }
                }
            }
        }
        
        public void SetDirty()
        {
            m_view.FireModified();
        }

        /// <summary>
        /// Passes the page the role id, the service URL, the local token and the UI culture before
        /// the data, then sends the stored ConfigToolData.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (m_htmlReady == false) return;
            await m_viewJsObject.InitializeAsync(m_role.EntityGuid, m_restService.GetUrl(false), m_restService.LocalToken, TLanguage.CurrentCulture.Name);

            var specific = RestRoleConfig.Load(m_role.SpecificXml);
            if (specific.ConfigToolData != null)
            {
                // Parsing and then reserializing with Formatting.None hands the page compact JSON;
                // invalid stored JSON makes JObject.Parse throw.
                JObject jsonData = JObject.Parse(specific.ConfigToolData);
                if (jsonData != null)
                {
                    string json = JsonConvert.SerializeObject(jsonData, Formatting.None);
                    await m_viewJsObject.SetJsonAsync(json);
                }
            }
        }

        /// <summary>
        /// Returns false without changing the role when there is no role or the page returns empty
        /// JSON. In either case RestRolePropertyPage.SaveState aborts.
        /// </summary>
        public bool Save()
        {
            if (m_role != null)
            {
                var json = m_viewJsObject.GetJson();
                if (string.IsNullOrEmpty(json)) return false;
                
                // Only ConfigToolData is replaced; the rest of the stored config is reloaded and
                // written back.
                var specific = RestRoleConfig.Load(m_role.SpecificXml);
                specific.ConfigToolData = json;
                m_role.SpecificXml = specific.ToString();
                return true;
            }
            return false;
        }
        
        private async Task LoadHtmlAsync()
        {
            try
            {
                // Browser start and debounced invalidations can both call this, and the semaphore
                // makes them run one after the other.
                await _semaphoreSlim.WaitAsync();
                
                if (m_view.Browser.IsBrowserInitialized && m_role != null &&
                        string.IsNullOrEmpty(m_role.SpecificXml) == false)
                {
                    var config = RestRoleConfig.Load(m_role.SpecificXml);
                    Guid htmlZipFileId = config.ConfigToolHtmlZip;
                    if (htmlZipFileId != Guid.Empty)
                    {
                        // An unchanged zip id means there is nothing to do. The id is recorded
                        // once the page is loaded, so a failed download or extraction is retried.
                        if (m_loadedHtmlFileId == htmlZipFileId) return;

                        // The page is extracted to a temp folder named after the role guid, so
                        // each role reuses one folder.
                        string tmpFolder = Path.GetTempPath();
                        var uniqueInstanceId = m_role.EntityGuid.ToString();
                        
                        var httpResponse =
                            await m_restConnection.ExecuteRequestAsync($"v2/Entities/{m_role.EntityGuid}/FilesCache/{htmlZipFileId}", "GET");
                        string dataBase64 = httpResponse.GetFieldFromResponse<string>("data");
                        // The old folder is deleted first because extracting over existing files
                        // throws.
                        if (System.IO.Directory.Exists(tmpFolder + uniqueInstanceId))
                        {
                            System.IO.Directory.Delete(tmpFolder + uniqueInstanceId, true);
                        }
                        using (var fileStream = new System.IO.MemoryStream(Convert.FromBase64String(dataBase64)))
                        {
                            using (var archive = new ZipArchive(fileStream))
                            {
                                archive.ExtractToDirectory(tmpFolder + uniqueInstanceId);
                            }
                        }

                        string htmlStartPage = config.ConfigToolHtml;
                        // An unchanged start page means the URL is unchanged, so the browser is
                        // forced to reload it. A new start page is loaded by path.
                        if (htmlStartPage == m_loadedHtmlStartPage)
                        {
                            // Browser calls go through the dispatcher because this can run on the
                            // debouncer's thread.
                            this.Dispatcher.Invoke(() =>
                            {
                                m_view.Browser.Reload(true);
                            });
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                m_view.Browser.Load(tmpFolder + uniqueInstanceId + "\\" + htmlStartPage);
                            });
                        }
                        m_loadedHtmlStartPage = htmlStartPage;
                        m_loadedHtmlFileId = htmlZipFileId;
                    }
                    else
                    {
                        // Without a zip, ConfigToolHtml holds the markup itself, which is loaded
                        // with the REST service URL as the page address.
                        string html = config.ConfigToolHtml;
                        if (string.IsNullOrEmpty(html) == false)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                m_view.Browser.LoadHtml(html, m_restService.GetUrl(false));
                            });
                        }
                    }
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }
        
        private RestRolePropertyView m_view;
        private ViewJsObject m_viewJsObject;
        private RestService m_restService;
        private RestConnection m_restConnection;
        private IBORole m_role;
        /// <summary>
        /// False until the first frame has loaded, which keeps RefreshAsync from calling into a
        /// page that is not there.
        /// </summary>
        private bool m_htmlReady = false;
        
    }
}
