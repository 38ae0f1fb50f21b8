namespace Lantedor.Sdk.Rest.RolePlugin.Configuration {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using Lantedor.Sdk.Rest.Client.Connection;
    using Lantedor.Sdk.Rest.Client.Helpers;
    using Lantedor.Sentinel.Resources;
    using Lantedor.Windows.Controls.WebBrowsers.Chrome;
    using Newtonsoft.Json.Linq;

    /// <summary> This class is the root class of the object that allow the JS side to communicate with C#. </summary>
    public class ViewJsObject{
        private static readonly Dictionary<String, String> LanguageDic;

        private readonly ChromeWebBrowser m_chromeBrowser;

        private readonly RestRolePropertyPresenter m_presenter;

        private static Dictionary<String, String> TrademarkDic;

        private RestConnection m_rest;

        private Boolean m_signalRStarted;

        static ViewJsObject(){
            LanguageDic = new Dictionary<String, String>();
            TrademarkDic = new Dictionary<String, String>();

            // Both tables are filled once per process from the public constants of the given
            // types.
            PopulateDic(typeof(RE.L.S), ref LanguageDic);
            PopulateDic(typeof(RE.T.S), ref TrademarkDic);
        }

        /// <summary> Constructor. </summary>
        /// <param name="browser">   The web browser. </param>
        /// <param name="presenter"> The presenter. </param>
        public ViewJsObject(ChromeWebBrowser browser, RestRolePropertyPresenter presenter){
            m_chromeBrowser = browser;
            m_presenter = presenter;
        }

        /// <summary> Initializes the page. </summary>
        /// <param name="roleId">   Identifier for the role. </param>
        /// <param name="restUrl">  URL of the rest. </param>
        /// <param name="token">    The token. </param>
        /// <param name="langId"> The language ID. </param>
        public async Task InitializeAsync(Guid roleId, String restUrl, String token, String langId){
            // The connection is created without a streamer; setSignalRFilter starts one on demand.
            m_rest = new RestConnection(restUrl, token, RestConnection.StreamerType.None);

            // Build and execute js
            var jsCommand = $"(function() {{ initialize('{roleId}','{langId}'); }})();";
            await m_chromeBrowser.EvaluateScriptAsync(jsCommand);
        }

        /// <summary> Copy config object to JS side and call set_json_config(config). </summary>
        /// <param name="data"> The data. </param>
        public async Task SetJsonAsync(String data){

            // Double every backslash, so the JS literal gives back the JSON's own escapes.
            data = data.Replace("\\", "\\\\");

            // Double all slash quote to prevent particular wrong interpretation in js.
            data = data.Replace("\\\"", "\\\\\"");

            // Also need to protect single quote.
            // Build and execute js
            data = data.Replace("'", "\\'");
            // The data is placed between single quotes in the script, so it must not contain an
            // unescaped single quote or line break.
            var jsCommand = $"(function() {{ setJson('{data}'); }})();";
            await m_chromeBrowser.EvaluateScriptAsync(jsCommand);
        }

        /// <summary>Queries the JS side for data.</summary>
        /// <returns>The json.</returns>
        public String GetJson(){
            // Build and execute js
            var jsCommand = $"(function() {{ return getJson(); }})();";
            var task = m_chromeBrowser.EvaluateScriptAsync(jsCommand);
            // Blocks the calling thread until the script returns; the result is cast straight to
            // String, so the page must return a string or null.
            task.Wait();
            return (String)task.Result.Result;
        }

        /// <summary>  This method is called to set the role property presenter to dirty. </summary>
        public void setDirty(){
            // SetDirty runs on the presenter's dispatcher thread, since the page calls this method
            // from another thread.
            m_presenter.Dispatcher.Invoke(() => m_presenter.SetDirty());
        }

        /// <summary> Shows the developer tools. </summary>
        public void showDevTools() => m_chromeBrowser.ShowDevTools();

        /// <summary> Reloads this page. </summary>
        public void reload() => m_chromeBrowser.Reload();

        /// <summary> Executes the request described by url, verb and body. </summary>
        /// <param name="url">  The url. </param>
        /// <param name="verb"> The verb. </param>
        /// <param name="body"> The body. </param>
        /// <returns> The json response. </returns>
        public String executeRequest(String url, String verb, String body){
            // m_rest is only assigned in InitializeAsync; calling this earlier throws a
            // NullReferenceException.
            var task = m_rest.ExecuteRequestAsync(url, verb, body);
            // Reading Result blocks until the request finishes and wraps any failure in an
            // AggregateException.
            return task.Result.Body;
        }

        /// <summary>  Sets signal r filter. </summary>
        /// <param name="filter"> Specifies the filter. </param>
        public void setSignalRFilter(String filter){
            // The event handler and the streamer are attached once only; later calls just replace
            // the filter.
            if (m_signalRStarted == false){
                m_rest.EntityInvalidated += OnSignalREntityInvalidated;
                var task = m_rest.StartStreamerAsync();
                task.Wait();
                // The flag is set only after the streamer start completes, so if the start throws,
                // the next call subscribes the handler a second time.
                m_signalRStarted = true;
            }

            // The filter text must be JSON in the shape produced by buildSignalRFilter or
            // addEntityToFilter.
            var filterObject = EventFilter.FromJObject(JObject.Parse(filter));
            var subscriptionTask = m_rest.SetStreamerFilterAsync(filterObject);
            subscriptionTask.Wait();
        }

        /// <summary>  Builds signal r filter. </summary>
        /// <returns> A string. </returns>
        public String buildSignalRFilter(){
            var res = new EventFilter().ToJObject();
            return res.ToString();
        }

        /// <summary>  Adds an entity to filter. </summary>
        /// <param name="filter">   Specifies the filter. </param>
        /// <param name="entityId"> Identifier for the entity. </param>
        /// <returns>  A String. </returns>
        public String addEntityToFilter(String filter, String entityId){
            var filterObject = EventFilter.FromJObject(JObject.Parse(filter));
            // Throws a FormatException when entityId is not a valid Guid.
            var guid = Guid.Parse(entityId);
            filterObject.Entities.Add(guid);
            return filterObject.ToJObject().ToString();
        }

        /// <summary>Get a language string from resource.</summary>
        /// <param name="stringId">Identifier for the string.</param>
        /// <returns>A String.</returns>
        public String getString(String stringId){
            stringId = stringId.ToLower();

            // The check is on the lower-cased id, so a prefix in any case is accepted; any other
            // id, or one missing from the table, yields null.
            if (stringId.Contains("re.l.s.")){
                stringId = stringId.Replace("re.l.s.", "");

                LanguageDic.TryGetValue(stringId, out var res);

                return res;
            }

            return null;
        }

        private static void PopulateDic(Type type, ref Dictionary<String, String> dic){
            var constList = type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                .Where(fi => fi.IsLiteral && !fi.IsInitOnly).ToList();

            foreach (var fieldInfo in constList){
                // Each constant holds an Int32 resource identifier; a constant of any other type
                // makes this unboxing cast throw an InvalidCastException.
                Int32 value = (Int32)fieldInfo.GetRawConstantValue();
                var res = TLanguage.GetString(value, true);
                // Keys are lower-cased so getString can match ids case-insensitively; two
                // constants differing only in case make Add throw, which fails the static
                // constructor and leaves the type unusable.
                dic.Add(fieldInfo.Name.ToLower(), res);
            }
        }

        // Handle the signalR entity invalidated event.
        private async void OnSignalREntityInvalidated(Guid id, String entityType, UInt32 flags){
            try{
                // Only the identifier is passed to the page; the entity type and flags are not
                // forwarded.
                var jsCommand = $"(function() {{ entityInvalidated('{id}'); }})();";
                await m_chromeBrowser.EvaluateScriptAsync(jsCommand);
            } catch (Exception){
            }
        }
    }
}
