/*
 * Downloads the feedback spec XML from the configured server, stores its version and English-only
 * flag, builds a template for each entry, and picks one at random as the current template. The
 * chosen name goes into Report.Template and any error text into Report.ExceptionText, so LoadSpec
 * has to run before Report builds its query for those values to be sent. SpecVer is static and is
 * read by Report; the template list belongs to the instance.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Windows.Controls;
using System.Xml;
using IXVEVO.SupportFramework.Common.Utilities;

namespace BririDex.Model
{
    public class CFNPSSpecs
    {
        public static string SpecVer { get; set; }
        public bool EnglishOnly { get; set; }

        /// <summary>
        /// Sets the process-wide default HttpWebRequest cache policy to no-cache/no-store, so
        /// requests that rely on the default policy are not answered from a cache; if this fails,
        /// the existing default stays.
        /// </summary>
        static CFNPSSpecs()
        {
            try
            {
                System.Net.Cache.HttpRequestCachePolicy noCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                System.Net.HttpWebRequest.DefaultCachePolicy = noCachePolicy;
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the spec downloads, parses and yields a current template, and
        /// false on every error path. SpecVer is assigned before the templates are parsed, so it
        /// can keep a new value even when a later step fails.
        /// </summary>
        public bool LoadSpec()
        {
            var downloader = new MyWebClient();

            try
            {
                var specUrl = ServerUtil.CFBaseURL + "CFNPSSpecs2.xml";
                var cfspecString = downloader.DownloadString(specUrl);
                var xdoc = new XmlDocument();
                xdoc.LoadXml(cfspecString);

                SpecVer = xdoc.DocumentElement.SelectSingleNode("Properties/Version").InnerText;
                // True only when the node text equals "True" ignoring case; any other text gives
                // false, and a missing node throws into the general catch.
                this.EnglishOnly = String.Compare(xdoc.DocumentElement.SelectSingleNode("Properties/EnglishOnly").InnerText, "True", true) == 0;

                Templates = new List<CFTemplate>();
                foreach (XmlNode cfTemplateNode in xdoc.DocumentElement.SelectNodes("Templates/CFTemplate"))
                {
                    Templates.Add(new CFTemplate(cfTemplateNode));
                }

                // Random.Next(0, Count) returns an index from 0 to Count-1, so with three
                // templates it returns 0, 1 or 2. With no templates it returns 0, the indexer
                // throws, and LoadSpec returns false with ExceptionText set.
                var random = new Random();
                int rndTemplate = random.Next(0, Templates.Count);
                CurrentTemplate = Templates[rndTemplate];

                Report.Template = CurrentTemplate.Name;

                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Web template URL: " + specUrl);
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Current template name: " + this.CurrentTemplate.Name);

                return true;
            }
            catch (System.Net.WebException webEx)
            {
                //404 Not Found is expected when there are no BririDex for the product, so ignore this error.
                if (webEx.Response == null || !(webEx.Response is System.Net.HttpWebResponse)
                    || ((System.Net.HttpWebResponse)webEx.Response).StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    // Failures with no HTTP response, such as timeouts, and any status other than
                    // 404 are recorded; a 404 still returns false.
                    Report.ExceptionText = "LoadSpec error: " + webEx.Message;
                }

                return false;
            }
            catch (Exception ex)
            {
                Report.ExceptionText = "LoadSpec error: " + ex.Message;
                return false;
            }
            finally
            {
                downloader.Dispose();
            }
        }


        public CFTemplate CurrentTemplate;
        List<CFTemplate> Templates;

        /// <summary>
        /// The constructor throws on any missing required node or attribute, and that exception
        /// reaches LoadSpec's general catch.
        /// </summary>
        public class CFTemplate
        {

            public string Name;

            public string FileName;

            public string ClosurePage;

            public double Width;

            public string SubmitButtonId;

            public string FeedbackLimit;

            public Dictionary<string, bool> RadioGroups;

            public Dictionary<string, string> TextGroups;


            public CFTemplate(XmlNode cfTemplateNode)
            {
                RadioGroups = new Dictionary<string, bool>();
                TextGroups = new Dictionary<string, string>();

                Name = cfTemplateNode.SelectSingleNode("Name").InnerText;
                FileName = cfTemplateNode.SelectSingleNode("FileName").InnerText;
                ClosurePage = cfTemplateNode.SelectSingleNode("ClosurePage").InnerText;
                SubmitButtonId = cfTemplateNode.SelectSingleNode("Submit").Attributes["id"].Value;
                Width = Convert.ToDouble(cfTemplateNode.SelectSingleNode("Width").InnerText);

                FeedbackLimit = cfTemplateNode.SelectSingleNode("FeedbackLimit").InnerText;

                foreach (XmlNode rdNode in cfTemplateNode.SelectNodes("RadioGroups/Radio"))
                {

                    // Convert.ToBoolean accepts only "True" or "False" in any case and throws
                    // otherwise; a repeated radio name makes Dictionary.Add throw.
                    RadioGroups.Add(rdNode.Attributes["name"].Value, Convert.ToBoolean(rdNode.Attributes["optional"].Value));

                }

                foreach (XmlNode textNode in cfTemplateNode.SelectNodes("TextGroups/TextArea"))
                {
                    // Maps each text area id to the id of its counter element; a duplicate id also
                    // throws.
                    TextGroups.Add(textNode.Attributes["id"].Value, textNode.Attributes["counterId"].Value);
                }
            }
        }
    }
}
