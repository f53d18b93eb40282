/*
 * Handles every HTTP exchange between the add-in and the cloud backend: plan generation (plain, or
 * streamed as server-sent events), correction reports, drawing reviews, a health probe and the
 * knowledge-base list. One HttpClient holds the shared headers, including the bearer key. Most
 * request methods first call RefreshCredentialsFromConfig, so a sign-in saved to the plugin config
 * after start-up is picked up. Each request body is JSON with camel-case names and null members
 * dropped, and replies are mapped back to model types. Plan calls turn failures into exceptions
 * with a user-facing message from ExplainFailure, while review and listing calls log the failure
 * and return null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DrariLia.Models;
using DrariLia.Core;

namespace DrariLia.Services
{
    /// <summary>
    /// Pairs a drawing plan with an optional score from its last review; a null score means no
    /// review score is held.
    /// </summary>
    public class CachedPlan
    {
        public DrawingPlan Plan { get; set; }
        public double? LastReviewScore { get; set; }
    }

    public class CloudService : IDisposable
    {
        /// <summary>
        /// Created once in InitializeClient; afterwards only its default Authorization header is
        /// changed (by UpdateConfig), so every request shares the same timeout and headers.
        /// </summary>
        private HttpClient _client;
        /// <summary>
        /// Kept without a trailing slash, so appending paths such as "/health" gives exactly one
        /// slash.
        /// </summary>
        private string _baseUrl;
        private string _apiKey;
        /// <summary>
        /// Used for request bodies and typed responses: SheetSize is written as sheetSize, and null
        /// members are left out of the JSON rather than sent as null.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        public CloudService(string baseUrl, string apiKey)
        {
            // Null arguments become empty strings, so later comparisons and URL concatenation work
            // on strings rather than null.
            _baseUrl = baseUrl?.TrimEnd('/') ?? "";
            _apiKey = apiKey ?? "";
            InitializeClient();
        }

        /// <summary>
        /// Version reported on every Cloud call so the backend's client-version
        /// gate can refuse a stale add-in. Sourced from the DLL's own assembly
        /// version.
        /// </summary>
        public static string AddinVersion
        {
            get
            {
                try
                {
                    Version v = typeof(CloudService).Assembly.GetName().Version;
                    return v == null ? "0.0.0"
                        : string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
                }
                catch { return "0.0.0"; }
            }
        }

        /// <summary>Explain a failed Cloud response in terms the user can act on,
        /// instead of a bare status line.</summary>
        private static string ExplainFailure(HttpResponseMessage response, string body)
        {
            int code = (int)response.StatusCode;
            // The raw body is the detail unless it parses as a JSON object with a non-null
            // "detail" member; a non-JSON body is kept unchanged because the parse exception is
            // swallowed.
            string detail = body;
            try
            {
                var parsed = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
                if (parsed != null && parsed.TryGetValue("detail", out object d) && d != null)
                    detail = d.ToString();
            }
            catch { }

            // 401 ignores the detail entirely and 429 shows only the server's detail text. A 403
            // with body {"detail":"no seat"} reads "Access denied: no seat".
            switch (code)
            {
                case 401:
                    return "Not signed in. Open the GarteVel Design Copilot desktop app and sign in, then try again.";
                case 403:
                    return "Access denied: " + detail;
                case 426:
                    return "This SolidWorks add-in version is no longer supported. Close SolidWorks and re-run the GarteVel installer. (" + detail + ")";
                case 429:
                    return detail;
                default:
                    // A 500 with the plain-text body "boom" gives "Cloud service returned
                    // InternalServerError: boom".
                    return string.Format("Cloud service returned {0}: {1}", response.StatusCode, detail);
            }
        }

        private void InitializeClient()
        {
            // This single timeout applies to every request through this client, health checks
            // included.
            _client = new HttpClient
            {
                // Must stay above the server's generation time, otherwise a slow
                // generation looks like a broken connection.
                Timeout = TimeSpan.FromSeconds(330)
            };
            _client.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // Both headers go on every request; TryAddWithoutValidation adds them without the
            // header parser checking the values.
            _client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Kind", "addin");
            _client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Version", AddinVersion);

            // The |= adds to, rather than replaces, protocols already enabled. ServicePointManager
            // is process-wide, so this affects every connection made in the hosting process.
            try
            {
                // Explicit — an unset protocol makes the first POST die with
                // "Could not create SSL/TLS secure channel" on older .NET
                // Framework defaults.
                System.Net.ServicePointManager.SecurityProtocol |=
                      System.Net.SecurityProtocolType.Tls12
                    | System.Net.SecurityProtocolType.Tls13;
            }
            catch { }

            try
            {
                // Raises the per-host connection cap for the base URL's host to at least 8, so
                // more requests to it can be open at once. With no base URL it targets localhost,
                // and errors such as an unparseable URL are ignored.
                var servicePoint = System.Net.ServicePointManager.FindServicePoint(
                    new System.Uri(string.IsNullOrEmpty(_baseUrl) ? "http://localhost" : _baseUrl));
                if (servicePoint.ConnectionLimit < 8)
                    servicePoint.ConnectionLimit = 8;
            }
            catch { }

            // An empty key sends no Authorization header at all, rather than an empty bearer
            // token.
            if (!string.IsNullOrEmpty(_apiKey))
            {
                _client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
            }
        }

        /// <summary>
        /// Changes only the base URL used by later requests and the bearer header, and clearing the
        /// key removes the header. The client, its timeout and the connection limit raised in
        /// InitializeClient for the earlier host are left as they were.
        /// </summary>
        public void UpdateConfig(string baseUrl, string apiKey)
        {
            _baseUrl = baseUrl?.TrimEnd('/') ?? "";
            _apiKey = apiKey ?? "";
            _client.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(_apiKey)
                ? null
                : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
        }

        /// <summary>
        /// Starts at MinValue, so the first RefreshCredentialsFromConfig call always reads the
        /// config.
        /// </summary>
        private DateTime _lastConfigReload = DateTime.MinValue;

        /// <summary>
        /// Re-read the saved sign-in. The desktop app also signs you in by
        /// writing the plugin-config file directly while SolidWorks is
        /// running, and that write never reaches a running add-in's memory.
        /// Reads are throttled to at most one per second.
        /// </summary>
        public void RefreshCredentialsFromConfig()
        {
            // A call 0.4 s after the previous one returns at once. The timestamp is stored before
            // loading, so even a failed read blocks another attempt for a second.
            if ((System.DateTime.UtcNow - _lastConfigReload).TotalSeconds < 1.0)
                return;
            _lastConfigReload = System.DateTime.UtcNow;
            try
            {
                var fresh = PluginConfig.Load();
                string url = fresh.ApiBaseUrl?.TrimEnd('/') ?? "";
                string key = fresh.ApiKey ?? "";
                // Only a real change rewrites the header and writes a log line, so repeated
                // refreshes with the same saved sign-in are silent. The URL is trimmed as in
                // UpdateConfig, so a saved URL with a trailing slash matches the stored one.
                if (url != _baseUrl || key != _apiKey)
                {
                    UpdateConfig(url, key);
                    PluginLog.WriteLine("[Cloud] credentials refreshed from config (user=" +
                        fresh.SignedInEmail + ", url=" + url + ")");
                }
            }
            catch (Exception ex) { PluginLog.WriteLine("[Cloud] config reload skipped: " + ex.Message); }
        }

        /// <summary>
        /// False when the add-in was never signed in via the desktop app.
        /// </summary>
        public bool HasCredentials => !string.IsNullOrEmpty(_apiKey);

        /// <summary>
        /// Returns true only when GET /health answers with a 2xx status. A timeout, an unreachable
        /// host or any other exception gives false instead of throwing.
        /// </summary>
        public async Task<bool> TestConnection()
        {
            RefreshCredentialsFromConfig();
            try
            {
                HttpResponseMessage response = await _client.GetAsync(_baseUrl + "/health");
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws, rather than returning null, on a non-2xx reply or a plan that parses to null, so
        /// callers must catch; the message is the user-facing text from ExplainFailure.
        /// </summary>
        public async Task<DrawingPlan> GetDrawingPlan(ModelData modelData, DrawingPreferences prefs)
        {
            // A stale key makes every request fail with 401; re-reading the
            // shared config self-heals the next call.
            RefreshCredentialsFromConfig();
            // The sheet size comes from the drawing template, never from the
            // preview dropdown: the plan must be laid out for that exact page.
            string templatePage = PluginConfig.Load().EffectiveSheetSize();
            // A mismatch is only logged; the request goes ahead with the template's size either
            // way.
            if (templatePage != prefs.SheetSize)
            {
                PluginLog.WriteLine("[DrawAI] Sheet size: requesting '" + templatePage +
                    "' from the drawing template rather than the '" + prefs.SheetSize +
                    "' dropdown — the template determines the paper, and the backend must " +
                    "lay out for the real page.");
            }

            // Each preference is copied across unchanged except SheetSize, which takes the
            // template value. A null WeldmentTemplate is sent as an empty string, while other null
            // strings are dropped from the JSON by JsonSettings.
            var request = new PlanRequest
            {
                ModelData = modelData,
                Preferences = new PlanPreferences
                {
                    SheetSize = templatePage,
                    Standard = prefs.Standard,
                    Scale = prefs.Scale,
                    IncludeIsometric = prefs.IncludeIsometric,
                    IncludeSectionView = prefs.IncludeSectionView,
                    IncludeHoleTable = prefs.IncludeHoleTable,
                    ShowHiddenLines = prefs.ShowHiddenLines,
                    AutoDimension = prefs.AutoDimension,
                    AutoCenterlines = prefs.AutoCenterlines,
                    ProjectionAngle = prefs.ProjectionAngle,
                    ToleranceClass = prefs.ToleranceClass,
                    DimensionStyle = prefs.DimensionStyle,
                    Units = prefs.Units,
                    EdgeTreatment = prefs.EdgeTreatment,
                    SurfaceFinish = prefs.SurfaceFinish,
                    TemplateName = prefs.TemplateName,
                    DrawnBy = prefs.DrawnBy,
                    CheckedBy = prefs.CheckedBy,
                    Revision = prefs.Revision,
                    DrawingNumber = prefs.DrawingNumber,
                    KnowledgeBase = prefs.KnowledgeBase,
                    WeldmentTemplate = prefs.WeldmentTemplate ?? "",
                    IncludeCutList = prefs.IncludeCutList,
                    ProductionDrawing = prefs.ProductionDrawing,
                    GeneralToleranceNote = prefs.GeneralToleranceNote,
                    GeometricalToleranceNote = prefs.GeometricalToleranceNote,
                    DefaultThreadClass = prefs.DefaultThreadClass,
                }
            };

            var json = JsonConvert.SerializeObject(request, JsonSettings);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // Network errors and the client timeout surface as exceptions from this call, not
            // through ExplainFailure.
            var response = await _client.PostAsync(_baseUrl + "/api/v1/plugin/plan", content);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception(ExplainFailure(response, errorContent));
            }

            var responseJson = await response.Content.ReadAsStringAsync();
            // A literal JSON null body gives null here and is reported as a parse failure below.
            var plan = JsonConvert.DeserializeObject<DrawingPlan>(responseJson, JsonSettings);

            if (plan == null)
                throw new Exception("Failed to parse drawing plan from cloud response");

            return plan;
        }

        /// <summary>
        /// A non-2xx reply is only logged and never thrown, but exceptions from PostAsync itself
        /// still reach the caller.
        /// </summary>
        public async Task SubmitCorrections(CorrectionReport report)
        {
            RefreshCredentialsFromConfig();
            var json = JsonConvert.SerializeObject(report, JsonSettings);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _client.PostAsync(_baseUrl + "/api/v1/plugin/corrections", content);
            if (!response.IsSuccessStatusCode)
            {
                var err = await response.Content.ReadAsStringAsync();
                PluginLog.WriteLine($"Failed to submit corrections: {response.StatusCode} - {err}");
            }
        }

        // The review's knowledge base, production flag and standard come
        // straight from the user's settings. Null when they can't be loaded.
        private static object ReviewPreferencesPayload()
        {
            // An anonymous object, so members are serialized under the names written here. Any
            // config load failure yields null, and JsonSettings then leaves the preferences member
            // out of the review request.
            try
            {
                var pp = PluginConfig.Load().Preferences;
                return new
                {
                    knowledgeBase = pp.KnowledgeBase ?? "",
                    productionDrawing = pp.ProductionDrawing,
                    standard = pp.Standard,
                    projectionAngle = pp.ProjectionAngle,
                    includeHoleTable = pp.IncludeHoleTable,
                    includeSectionView = pp.IncludeSectionView,
                };
            }
            catch { return null; }
        }

        // The review needs the whole original plan rather than just its standard
        // and scale. Falls back to defaults from the user's settings rather than
        // null when there is no plan.
        private static object PlanPayload(DrawingPlan originalPlan)
        {
            // With a plan, the fields listed here are sent under these exact names. Without one,
            // the fallback object below carries only the standard, the projection angle and the
            // production flag.
            if (originalPlan != null)
                return new
                {
                    planId = originalPlan.PlanId,
                    standard = originalPlan.Standard,
                    standardProfile = originalPlan.StandardProfile,
                    // Lets the reviewer judge the drawing against its own
                    // projection convention.
                    projectionAngle = originalPlan.ProjectionAngle,
                    units = originalPlan.Units,
                    productionDrawing = originalPlan.ProductionDrawing,
                    selfCritiquePassed = originalPlan.SelfCritiquePassed,
                    manufacturingReady = originalPlan.ManufacturingReady,
                    releaseBlockers = originalPlan.ReleaseBlockers,
                    warnings = originalPlan.Warnings,
                    validationReport = originalPlan.ValidationReport,
                    sheetSize = originalPlan.SheetSize,
                    scaleNumerator = originalPlan.ScaleNumerator,
                    scaleDenominator = originalPlan.ScaleDenominator,
                    views = originalPlan.Views,
                    dimensions = originalPlan.Dimensions,
                    annotations = originalPlan.Annotations,
                };

            // Starts at "ISO" and keeps it when the saved standard is blank or the config cannot
            // be loaded. In the latter case projectionAngle stays null and is omitted from the
            // JSON.
            string standard = "ISO";
            string projectionAngle = null;
            bool productionDrawing = false;
            try
            {
                var prefs = PluginConfig.Load().Preferences;
                if (!string.IsNullOrWhiteSpace(prefs.Standard)) standard = prefs.Standard;
                projectionAngle = prefs.ProjectionAngle;
                productionDrawing = prefs.ProductionDrawing;
            }
            catch { }
            return new { standard, projectionAngle, productionDrawing };
        }

        public Task<CorrectionPlan> VerifyDrawing(DrawingSnapshot snapshot, string screenshotPath,
                                                   string profile = "foreign", DrawingPlan originalPlan = null)
        {
            // Maps onto ReviewDrawing as attempt 1 of a full review in "report" mode, with no
            // previous score, correction results, view or focus. A blank or null profile becomes
            // "foreign", and like ReviewDrawing the task yields null on any failure.
            return ReviewDrawing(originalPlan, snapshot, screenshotPath, 1, null, null, "full", null, null,
                                 "report", string.IsNullOrWhiteSpace(profile) ? "foreign" : profile);
        }

        public async Task<CorrectionPlan> ReviewDrawing(DrawingPlan originalPlan, DrawingSnapshot snapshot,
                                                          string screenshotPath,
                                                          int attempt = 1, double? previousScore = null,
                                                          List<CorrectionResult> correctionResults = null,
                                                          string reviewType = "full",
                                                          string viewName = null,
                                                          string focus = null,
                                                          string reviewMode = null,
                                                          string reviewProfile = null)
        {
            // Returns null instead of throwing for a non-2xx status, an unreadable screenshot or
            // any other exception, each logged first, so callers must treat null as "no review".
            RefreshCredentialsFromConfig();
            try
            {
                string screenshotBase64 = null;
                // A missing or unnamed screenshot is not an error: screenshotBase64 stays null and
                // is dropped from the JSON. Otherwise the whole file is read into memory, and
                // base64 grows it by a third, so 300 KB of image becomes 400 KB of text.
                if (!string.IsNullOrEmpty(screenshotPath) && System.IO.File.Exists(screenshotPath))
                {
                    screenshotBase64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(screenshotPath));
                }

                var request = new
                {
                    planData = PlanPayload(originalPlan),
                    drawingSnapshot = snapshot,
                    screenshotBase64 = screenshotBase64,
                    attempt = attempt,
                    previousScore = previousScore,
                    correctionResults = correctionResults,
                    reviewType = reviewType,  // "full" (all views + global) or "targeted"
                    viewName = viewName,      // For targeted review: view name to review
                    focus = focus,            // For targeted review: what to focus on
                    // "fast" (in-loop) or "report" (end-of-generation document).
                    reviewMode = reviewMode,
                    reviewProfile = reviewProfile,
                    // Review-side preferences so defect detection uses the same
                    // standard/KB/checkbox settings as planning.
                    preferences = ReviewPreferencesPayload()
                };

                var json = JsonConvert.SerializeObject(request, JsonSettings);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _client.PostAsync(_baseUrl + "/api/v1/plugin/review", content);

                if (!response.IsSuccessStatusCode)
                {
                    var err = await response.Content.ReadAsStringAsync();
                    PluginLog.WriteLine($"[Layer3] Review request failed: {response.StatusCode} - {err}");
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync();
                // A literal null body also deserializes to null here.
                return JsonConvert.DeserializeObject<CorrectionPlan>(responseJson, JsonSettings);
            }
            catch (Exception ex)
            {
                PluginLog.WriteLine($"[Layer3] ReviewDrawing failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads the plan as server-sent events and passes each status message to onProgress.
        /// Whenever the stream cannot produce a plan, it falls back to the plain GetDrawingPlan
        /// call.
        /// </summary>
        public async Task<DrawingPlan> GetDrawingPlanStreaming(ModelData modelData, DrawingPreferences prefs, Action<string> onProgress)
        {
            // Same stale-key exposure as the non-streaming plan call above.
            RefreshCredentialsFromConfig();
            // Same authority rule as GetDrawingPlan: the template's page, not
            // the preview dropdown.
            var request = new PlanRequest
            {
                ModelData = modelData,
                Preferences = new PlanPreferences
                {
                    SheetSize = PluginConfig.Load().EffectiveSheetSize(),
                    Standard = prefs.Standard,
                    Scale = prefs.Scale,
                    IncludeIsometric = prefs.IncludeIsometric,
                    IncludeSectionView = prefs.IncludeSectionView,
                    IncludeHoleTable = prefs.IncludeHoleTable,
                    ShowHiddenLines = prefs.ShowHiddenLines,
                    AutoDimension = prefs.AutoDimension,
                    AutoCenterlines = prefs.AutoCenterlines,
                    ProjectionAngle = prefs.ProjectionAngle,
                    ToleranceClass = prefs.ToleranceClass,
                    DimensionStyle = prefs.DimensionStyle,
                    Units = prefs.Units,
                    EdgeTreatment = prefs.EdgeTreatment,
                    SurfaceFinish = prefs.SurfaceFinish,
                    TemplateName = prefs.TemplateName,
                    DrawnBy = prefs.DrawnBy,
                    CheckedBy = prefs.CheckedBy,
                    Revision = prefs.Revision,
                    DrawingNumber = prefs.DrawingNumber,
                    KnowledgeBase = prefs.KnowledgeBase,
                    WeldmentTemplate = prefs.WeldmentTemplate ?? "",
                    IncludeCutList = prefs.IncludeCutList,
                    ProductionDrawing = prefs.ProductionDrawing,
                    GeneralToleranceNote = prefs.GeneralToleranceNote,
                    GeometricalToleranceNote = prefs.GeometricalToleranceNote,
                    DefaultThreadClass = prefs.DefaultThreadClass,
                }
            };

            try
            {
                var json = JsonConvert.SerializeObject(request, JsonSettings);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // A per-request message lets the Accept header switch to text/event-stream without
                // touching the client's shared application/json default.
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/v1/plugin/plan/stream");
                httpRequest.Content = content;
                httpRequest.Headers.Accept.Clear();
                httpRequest.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/event-stream"));

                // ResponseHeadersRead returns once the headers arrive, so events can be read as
                // the server writes them instead of after the whole body is buffered.
                var response = await _client.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead);

                if (!response.IsSuccessStatusCode)
                {
                    // A structural rejection is terminal — falling through to a
                    // non-streaming retry would hit the exact same refusal.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        || response.StatusCode == System.Net.HttpStatusCode.Forbidden
                        || (int)response.StatusCode == 426   // client too old
                        || (int)response.StatusCode == 429)  // plan quota exhausted
                    {
                        var errBody = await response.Content.ReadAsStringAsync();
                        throw new Exception(ExplainFailure(response, errBody));
                    }
                    // Unsupported/broken stream — fall back to the normal endpoint.
                    onProgress?.Invoke("Streaming unavailable, falling back to standard generation...");
                    // Other failing statuses, such as a 404 from a server without the stream
                    // route, repeat the request through GetDrawingPlan. That call throws its own
                    // explained error if it also fails.
                    return await GetDrawingPlan(modelData, prefs);
                }

                DrawingPlan finalPlan = null;

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var reader = new System.IO.StreamReader(stream))
                {
                    while (!reader.EndOfStream)
                    {
                        var line = await reader.ReadLineAsync();
                        // Only lines beginning with "data: " carry events; blank separators and
                        // other SSE lines such as "event:" are skipped. Substring(6) removes that
                        // six-character prefix, so data: {"type":"status","message":"x"} yields
                        // the JSON object.
                        if (string.IsNullOrEmpty(line) || !line.StartsWith("data: "))
                            continue;

                        var data = line.Substring(6);
                        try
                        {
                            // Each event is parsed on its own. A malformed line is logged by the
                            // JsonException handler and the loop moves on to the next line.
                            var eventData = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                            if (eventData == null) continue;

                            var eventType = eventData.ContainsKey("type") ? eventData["type"]?.ToString() : "";

                            if (eventType == "status")
                            {
                                var message = eventData.ContainsKey("message") ? eventData["message"]?.ToString() : "";
                                onProgress?.Invoke(message);
                            }
                            else if (eventType == "complete")
                            {
                                // The nested plan arrives as a JSON object inside the dictionary,
                                // so it is serialized back to text and parsed again with
                                // JsonSettings into a typed DrawingPlan. A later complete event
                                // replaces an earlier plan.
                                if (eventData.ContainsKey("plan"))
                                {
                                    var planJson = JsonConvert.SerializeObject(eventData["plan"]);
                                    finalPlan = JsonConvert.DeserializeObject<DrawingPlan>(planJson, JsonSettings);
                                }
                            }
                            else if (eventType == "error")
                            {
                                // An error event is logged and shown but does not stop the loop,
                                // which keeps reading until the server closes the stream.
                                var error = eventData.ContainsKey("message") ? eventData["message"]?.ToString() : "Unknown error";
                                PluginLog.WriteLine($"[DrawAI] Streaming error: {error}");
                                onProgress?.Invoke($"Error: {error}");
                            }
                        }
                        catch (JsonException ex)
                        {
                            PluginLog.WriteLine($"[DrawAI] SSE parse error: {ex.Message}");
                        }
                    }
                }

                if (finalPlan != null)
                    return finalPlan;

                // If the stream closes without a complete event carrying a plan, the request is
                // sent a second time through the non-streaming endpoint.
                onProgress?.Invoke("Stream ended without plan, retrying...");
                return await GetDrawingPlan(modelData, prefs);
            }
            catch (Exception ex)
            {
                // Every exception raised in the try block ends up here, including those thrown
                // above for refused statuses. The call is then repeated once through
                // GetDrawingPlan, whose own exceptions propagate to the caller.
                PluginLog.WriteLine($"[DrawAI] Streaming failed: {ex.Message}");
                onProgress?.Invoke("Streaming error, using standard generation...");
                return await GetDrawingPlan(modelData, prefs);
            }
        }

        /// <summary>
        /// Expects a JSON object whose "knowledge_bases" member is an array of objects, and returns
        /// their "name" values; [{"name":"A"},{"id":2}] gives ["A"]. Null means a failed call, a
        /// non-JSON reply or an absent member. Credentials are not refreshed before this call.
        /// </summary>
        public async Task<List<string>> GetKnowledgeBases()
        {
            try
            {
                var response = await _client.GetAsync(_baseUrl + "/api/v1/kb/list");
                if (!response.IsSuccessStatusCode) return null;

                var json = await response.Content.ReadAsStringAsync();
                var obj = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                if (obj != null && obj.ContainsKey("knowledge_bases"))
                {
                    var kbs = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(obj["knowledge_bases"].ToString());
                    var result = new List<string>();
                    if (kbs != null)
                    {
                        foreach (var kb in kbs)
                        {
                            if (kb.ContainsKey("name"))
                                result.Add(kb["name"].ToString());
                        }
                    }
                    return result;
                }
                return null;
            }
            catch { return null; }
        }

        public void Dispose()
        {
            // Disposes the single shared client that every request method uses.
            _client?.Dispose();
        }

        /// <summary>
        /// The drawing review on the 0-100 scale: the /review verdict on the plan,
        /// with the planned dimensions the review asks to add counted as missing.
        /// Null when the review is unavailable.
        /// </summary>
        public async Task<ReviewResult> ReviewDrawingAsync(DrawingPlan plan, ModelData modelData)
        {
            // Runs a full review with no snapshot or screenshot, so the request carries only the
            // plan payload and the saved preferences. A null result or a review flagged as failed
            // gives null.
            CorrectionPlan review = await ReviewDrawing(plan, null, null);
            if (review == null || review.ReviewFailed) return null;

            var corrections = review.Corrections ?? new List<CorrectionAction>();
            var missing = new List<string>();
            foreach (var c in corrections)
            {
                // Each add_dimension correction is named by the first non-null of DimensionId,
                // MeasurandKey and Target; if all three are null, a null entry is added.
                if (c.Action == "add_dimension")
                    missing.Add(c.DimensionId ?? c.MeasurandKey ?? c.Target);
            }
            // With 20 planned dimensions and 3 add_dimension corrections, completeness is
            // 100*17/20 = 85%. More missing than planned clamps at 0%, and a plan with no
            // dimensions counts as 100%. QualityScore is scaled by 100, so 0.72 becomes 72.
            int planned = plan?.Dimensions?.Count ?? 0;
            return new ReviewResult
            {
                Score = review.QualityScore * 100.0,
                Verdict = review.Pass ? "accepted" : "needs_work",
                IsProductionAccepted = review.Pass,
                CompletenessPercent = planned > 0
                    ? 100.0 * Math.Max(0, planned - missing.Count) / planned
                    : 100.0,
                MissingCriticalDimensions = missing,
                Corrections = corrections
            };
        }

        /// <summary>
        /// The review's corrections sorted into lists by action. The review call
        /// takes no reasoning level, so a pinned level changes nothing here.
        /// </summary>
        public Task<CorrectionResponse> CorrectDrawingAsync(DrawingPlan plan, ReviewResult review, ReasoningLevel? pin = null)
        {
            // Completes synchronously despite the Task return type; a null review gives a null
            // response.
            if (review == null) return Task.FromResult<CorrectionResponse>(null);
            var response = new CorrectionResponse();
            foreach (var c in review.Corrections ?? new List<CorrectionAction>())
            {
                // Every correction goes into Actions and then into at most one bucket, by first
                // match. add_note and delete_annotation are tested before the generic add_ and
                // delete_ prefixes, so delete_annotation lands in Annotation, not Delete. A null
                // action, or one with none of these prefixes, appears only in Actions.
                response.Actions.Add(c);
                string action = c.Action ?? "";
                if (action == "add_note") response.AddNote.Add(c);
                else if (action == "delete_annotation") response.Annotation.Add(c);
                else if (action.StartsWith("add_")) response.Add.Add(c);
                else if (action.StartsWith("set_")) response.Modify.Add(c);
                else if (action.StartsWith("move_")) response.Move.Add(c);
                else if (action.StartsWith("delete_")) response.Delete.Add(c);
            }
            return Task.FromResult(response);
        }
    }
}
