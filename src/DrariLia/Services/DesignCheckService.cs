/*
 * Runs the Design Checker against a drawing and returns its findings as short text lines. It works
 * through the checker object fetched once in the constructor. When that object is missing, each
 * public check returns an empty list, and failures are logged or swallowed so callers always
 * receive a list. RunComplianceCheck prepares checks from a standards file or the document's path,
 * writes them to an XML report and parses it, or reads the failed-check getters when no run method
 * exists. RunQuickCheck reads result entries straight from the checker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace DrariLia.Services
{
    /// <summary>
    /// Integration with the SolidWorks Design Checker (SWDesignChecker) add-in.
    /// This service calls the add-in's COM object through reflection.
    /// </summary>
    public class DesignCheckService
    {
        private readonly ISldWorks _swApp;
        private object _designChecker;
        /// <summary>
        /// Set once in TryInitialize; a checker that becomes available later is not picked up by
        /// this instance.
        /// </summary>
        private bool _isAvailable;

        public DesignCheckService(ISldWorks swApp)
        {
            _swApp = swApp;
            _isAvailable = false;
            TryInitialize();
        }

        public bool IsAvailable => _isAvailable;

        private void TryInitialize()
        {
            try
            {
                // Get the Design Checker add-in COM object
                _designChecker = _swApp.GetAddInObject("SWDesignChecker.SWDesignCheck");
                // A null result or any exception leaves the service unavailable; the exception
                // path writes no log line.
                _isAvailable = _designChecker != null;
                if (_isAvailable)
                {
                    Core.PluginLog.WriteLine("[DrawAI] Design Checker add-in detected and ready");
                }
                else
                {
                    Core.PluginLog.WriteLine("[DrawAI] Design Checker add-in not available");
                }
            }
            catch
            {
                _isAvailable = false;
            }
        }

        /// <summary>
        /// Run a full design check against the active drawing.
        /// Returns a list of compliance violations.
        /// </summary>
        public List<string> RunComplianceCheck(IModelDoc2 drawModel, string standardsFilePath = null)
        {
            var results = new List<string>();
            // Both guards return an empty list, which looks the same as a check that found
            // nothing.
            if (!_isAvailable || _designChecker == null) return results;

            try
            {
                var checkerType = _designChecker.GetType();

                // If a specific standards file is provided, load it
                if (!string.IsNullOrEmpty(standardsFilePath) && File.Exists(standardsFilePath))
                {
                    var loadMethod = checkerType.GetMethod("LoadStandards");
                    if (loadMethod != null)
                    {
                        loadMethod.Invoke(_designChecker, new object[] { standardsFilePath });
                    }
                }
                else
                {
                    // Otherwise create the checks from the document's own file
                    var createFromFile = checkerType.GetMethod("CreateChecksFromSWFile");
                    if (createFromFile != null)
                    {
                        string modelPath = drawModel.GetPathName();
                        // An unsaved document has no path, so no checks are created from it here.
                        if (!string.IsNullOrEmpty(modelPath))
                        {
                            createFromFile.Invoke(_designChecker, new object[] { modelPath });
                        }
                    }
                }

                // Run the check
                string reportPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DrariLia", "design_check_reports");
                Directory.CreateDirectory(reportPath);
                // The name carries a yyyyMMdd_HHmmss stamp, so two runs within the same second
                // share one report file name.
                string reportFile = Path.Combine(reportPath, $"check_{DateTime.Now:yyyyMMdd_HHmmss}.xml");

                var runMethod = checkerType.GetMethod("RunDesignCheck");
                if (runMethod != null)
                {
                    // The result is cast to int, so a different return type throws and the outer
                    // catch logs it, leaving the list empty. The report is passed the path built
                    // above.
                    int result = (int)runMethod.Invoke(_designChecker, new object[] {
                        drawModel.GetPathName(),
                        reportFile
                    });
                    Core.PluginLog.WriteLine($"[DrawAI] Design Check completed with result code: {result}");

                    // Read the generated report
                    if (File.Exists(reportFile))
                    {
                        results = ParseDesignCheckReport(reportFile);
                        try { File.Delete(reportFile); } catch { }
                    }
                }
                else
                {
                    // Fallback: read the failed checks through the API
                    results = ExtractResultsViaApi(checkerType);
                }
            }
            catch (Exception ex)
            {
                Core.PluginLog.WriteLine("[DrawAI] Design Check failed: " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Quick design check: validates the current drawing against loaded standards
        /// and returns any violations formatted for DrawAI's analysis pipeline.
        /// </summary>
        public List<string> RunQuickCheck(IModelDoc2 drawModel)
        {
            var results = new List<string>();
            if (!_isAvailable || _designChecker == null) return results;

            try
            {
                var checkerType = _designChecker.GetType();

                // Create checks from the current document using its loaded standards
                var createMethod = checkerType.GetMethod("CreateChecksFromDocument");
                if (createMethod != null)
                {
                    // Passes the open document object itself rather than its path; a missing
                    // create method skips this step and counting proceeds.
                    createMethod.Invoke(_designChecker, new object[] { drawModel });
                }

                // Get the number of check results
                var getCountMethod = checkerType.GetMethod("GetResultCount");
                if (getCountMethod != null)
                {
                    int count = (int)getCountMethod.Invoke(_designChecker, null);
                    var getResultMethod = checkerType.GetMethod("GetResult");
                    // At most the first 20 results are read. A result that throws or prints as
                    // empty is skipped without ending the loop, and without a GetResult method
                    // every call yields null.
                    for (int i = 0; i < count && i < 20; i++)  // Cap at 20 for performance
                    {
                        try
                        {
                            object result = getResultMethod?.Invoke(_designChecker, new object[] { i });
                            if (result != null)
                            {
                                string resultStr = result.ToString();
                                if (!string.IsNullOrEmpty(resultStr))
                                    results.Add("Design Check: " + resultStr);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Core.PluginLog.WriteLine("[DrawAI] Quick check failed: " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Scans raw text rather than parsing XML: for each "&lt;Failed" it takes the first
        /// Description attribute after it, so &lt;Failed Description="Font too small"/&gt; gives
        /// "Standards violation: Font too small". Entities such as &amp;amp; are not decoded.
        /// </summary>
        private List<string> ParseDesignCheckReport(string xmlPath)
        {
            var results = new List<string>();
            try
            {
                string xml = File.ReadAllText(xmlPath);

                // Simple check result extraction from SWDesignChecker XML output
                // Look for failed checks
                int searchStart = 0;
                while (true)
                {
                    var failIdx = xml.IndexOf("<Failed", searchStart);
                    if (failIdx < 0) break;

                    var descStart = xml.IndexOf("Description=\"", failIdx);
                    if (descStart < 0) break;
                    descStart += "Description=\"".Length;

                    var descEnd = xml.IndexOf("\"", descStart);
                    if (descEnd < 0) break;

                    string desc = xml.Substring(descStart, descEnd - descStart);
                    if (!string.IsNullOrWhiteSpace(desc))
                    {
                        results.Add("Standards violation: " + desc);
                    }

                    // The search resumes after the closing quote and stops at 15 entries or as
                    // soon as any marker is missing.
                    searchStart = descEnd;
                    if (results.Count >= 15) break;
                }
            }
            catch (Exception ex)
            {
                Core.PluginLog.WriteLine("[DrawAI] Report parse failed: " + ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Reads up to 15 failed checks by index and names each by its Name property, else
        /// CheckName, else "Unknown check". An item that throws is skipped, and a missing count
        /// method or any outer error gives an empty list.
        /// </summary>
        private List<string> ExtractResultsViaApi(Type checkerType)
        {
            var results = new List<string>();
            try
            {
                var getCountMethod = checkerType.GetMethod("GetFailedCheckCount");
                if (getCountMethod != null)
                {
                    int count = (int)getCountMethod.Invoke(_designChecker, null);
                    var getMethod = checkerType.GetMethod("GetFailedCheck");
                    for (int i = 0; i < count && i < 15; i++)
                    {
                        try
                        {
                            object check = getMethod?.Invoke(_designChecker, new object[] { i });
                            if (check != null)
                            {
                                var checkType = check.GetType();
                                var nameProperty = checkType.GetProperty("Name") ?? checkType.GetProperty("CheckName");
                                var name = nameProperty?.GetValue(check)?.ToString()
                                    ?? "Unknown check";
                                results.Add("Standards violation: " + name);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return results;
        }
    }
}
