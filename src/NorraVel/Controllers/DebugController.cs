/*
 * Exposes HTTP GET endpoints under the XDebug route that turn query-string parameters into calls
 * on the shared DebugHandler singleton. Attach reads a comma-separated list of project and
 * assembly name pairs, a symbol path, the executable, the site URL, a localhost flag and a process
 * id. It then passes them all to AttachToProcess. Detach parses the same module list and symbol
 * path, and passes fixed empty values for everything else. Each action renders its view on
 * success.
 */
namespace NorraVel.Controllers
{
    using Microsoft.AspNetCore.Mvc;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [Route("XDebug")]
    public class DebugController : Controller
    {
        /// <summary>
        /// Attach to the process running on the remote site.
        /// </summary>
        /// <returns></returns>
        [HttpGet("Attach")]
        public IActionResult Attach()
        {
            var projectAssemblyPairs = new List<ProjectFileNameToAssemblyFileName>();
            // The action runs only when "start" is non-empty. Without it, the action returns the
            // plain text "No pid", even when a pid is supplied.
            if (string.IsNullOrEmpty(Request.Query["start"].ToString()) == false)
            {

                if (string.IsNullOrEmpty(Request.Query["modulefilenames"]) == false)
                {
                    var modulefilenames = Request.Query["modulefilenames"].ToString();

                    // Expected format is "project|assembly" items separated by commas. For
                    // example, "Web.csproj|Web.dll,Lib.csproj|Lib.dll" yields two pairs. An item
                    // with no '|' is skipped, and any segments after the second are ignored.
                    var pairList = modulefilenames.Split(',').ToList();

                    foreach (var item in pairList)
                    {
                        var arr = item.Split('|').ToList();
                        if (arr.Count < 2)
                            continue;
                        projectAssemblyPairs.Add(new ProjectFileNameToAssemblyFileName { ProjectFileName = arr[0], AssemblyFileName = arr[1] });
                    }
                }

                var exe = string.Empty;
                var symbolpath = string.Empty;
                var siteUrl = string.Empty;
                bool isLocalhostDebugging = false;
                if (string.IsNullOrEmpty(Request.Query["symbolpath"].ToString()) == false)
                {
                    symbolpath = Request.Query["symbolpath"].ToString();
                }

                // Unlike the other parameters, exe has no emptiness check. A missing parameter
                // therefore reaches AttachToProcess as an empty string.
                exe = Request.Query["exe"].ToString();

                if (string.IsNullOrEmpty(Request.Query["siteUrl"].ToString()) == false)
                {
                    siteUrl = Request.Query["siteUrl"].ToString();
                }

                // Only the exact value "1" turns on localhost debugging. Values such as "true"
                // leave it off.
                if (Request.Query["localhost"].ToString() == "1")
                    isLocalhostDebugging = true;

                int pid = 0;
                if (string.IsNullOrEmpty(Request.Query["pid"].ToString()) == false)
                {
                    // A missing pid stays 0. A non-numeric pid makes Convert.ToInt32 throw
                    // FormatException out of this action, which has no catch of its own.
                    pid = Convert.ToInt32(Request.Query["pid"].ToString());
                }

                DebugHandler.Instance.AttachToProcess(pid, exe, siteUrl, projectAssemblyPairs, symbolpath, isLocalhostDebugging);
                return View();
            }
            else
            {
                return Content("No pid");
            }
        }

        /// <summary>
        /// Detach from the process running on the remote site.
        /// </summary>
        /// <returns></returns>
        [HttpGet("Detach")]
        public IActionResult Detach()
        {
            // Any exception in parsing or in the handler call is returned as plain text with its
            // message instead of the view.
            try
            {


                var projectAssemblyPairs = new List<ProjectFileNameToAssemblyFileName>();

                if (string.IsNullOrEmpty(Request.Query["modulefilenames"]) == false)
                {
                    var modulefilenames = Request.Query["modulefilenames"].ToString();

                    var pairList = modulefilenames.Split(',').ToList();

                    foreach (var item in pairList)
                    {
                        var arr = item.Split('|').ToList();
                        if (arr.Count < 2)
                            continue;
                        projectAssemblyPairs.Add(new ProjectFileNameToAssemblyFileName { ProjectFileName = arr[0], AssemblyFileName = arr[1] });
                    }

                }
                var symbolpath = string.Empty;
                if (string.IsNullOrEmpty(Request.Query["symbolpath"].ToString()) == false)
                {
                    symbolpath = Request.Query["symbolpath"].ToString();
                }

                // This is the same AttachToProcess call Attach makes, but with pid 0, empty exe
                // and site URL, and localhost off. Only the module pairs and symbol path come from
                // the request.
                DebugHandler.Instance.AttachToProcess(0, string.Empty, string.Empty, projectAssemblyPairs, symbolpath, false);
                return View();
            }
            catch (Exception ex)
            {
                return Content("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Renders its view with no query handling or debugger interaction.
        /// </summary>
        [HttpGet("Test")]
        public IActionResult Test()
        {            
            return View();
        }
    }
}
