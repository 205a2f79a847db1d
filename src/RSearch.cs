/*
 * Builds query URLs for a search server, sends them over HTTP and returns the raw response text;
 * it also adds and deletes tag documents in a separate tag store. Callers set the context through
 * write-only properties (tenant, user, role, OU instance, component, activity and ILBO codes,
 * paging and format) and fill filterlist, then call a public method. Methods that contact the
 * server load the per-tenant XML config first, so base URLs, credentials and trace level come from
 * that file. Failures are mostly reported through RSearchStatus and RSearchError rather than
 * thrown. GetAutoSearch turns a search ID into lookup and boost query templates, fills their
 * placeholders from the context and filterlist, then runs the search. Format and filterlist live
 * on the instance, so one call can change what the next call sends.
 */
namespace Norvano.ReapSearch.Util
{
    using System;
    using System.Net;
    using System.Xml;
    using System.IO;
    using System.Text;
    using System.Security;
    using System.Text.RegularExpressions;
    using System.Collections.Generic;

    /// <summary>
    /// An instance carries mutable context and result state between calls: the status and error
    /// fields describe only the most recent operation, and several methods rewrite m_format and
    /// filterlist as they run.
    /// </summary>
    public class RSearch
    {
        #region Class Variables
        //Create the filter list 
        public SortedDictionary<string, string> filterlist = new SortedDictionary<string, string>();
        public SortedDictionary<string, string> tagkeylist = new SortedDictionary<string, string>();
        /// <summary>
        /// Substituted for every &lt;ouinstance&gt; placeholder in lookup and boost templates, and
        /// used as the stag_ou value when tags are stored, searched and deleted; it is an int, so
        /// it is written without escaping.
        /// </summary>
        private int m_ouinstance = 0;
        /// <summary>
        /// Substituted for &lt;login_app_rolename&gt; after SolrTerm escaping; the empty default
        /// makes that escape produce an empty string rather than throwing.
        /// </summary>
        private string m_role = string.Empty;
        private string m_user = string.Empty;
        /// <summary>
        /// Sent as the wt parameter; GetQuickSearchLaunch and RemoveSmartTag overwrite it, and the
        /// smart-tag getters fall back to "xml" only when a caller has set it to null.
        /// </summary>
        private string m_format = "json";
        /// <summary>
        /// Paging values stay strings and are concatenated straight into every query URL; the
        /// defaults ask for the first 20 rows.
        /// </summary>
        private string m_start = "0";
        private string m_rows = "20";
        private string m_SearchQuery = string.Empty;
        /// <summary>
        /// Becomes part of the config file name: tenant "T1" loads reapsconfigT1.xml from the
        /// REAPS_CONFIG_PATH folder, and an empty tenant loads reapsconfig.xml.
        /// </summary>
        private string m_Tenant = string.Empty;
        private string m_Component = string.Empty;
        private string m_ActivityCode = string.Empty;
        private string m_ILBOCode = string.Empty;
        private string lookupurl = string.Empty;
        private string boosturl = string.Empty;
        //Private variables
        private string reapsbaseurl;
        private string paramurl;
        /// <summary>
        /// Prefix for lookup, boost and parameter-core queries; lookup and boost templates are
        /// appended to it directly, so each template has to begin with the rest of the path.
        /// </summary>
        private string rooturl;
        /// <summary>
        /// Set by loadconfigfile as rooturl, a slash and the configured core name; tags are stored,
        /// searched and deleted here.
        /// </summary>
        private string stagstoreurl;
        /// <summary>
        /// Basic authentication is added to requests only when this is exactly "ON".
        /// </summary>
        private string solrauthenticationstatus;
        private string solruser;
        private string solruserpwd;
        /// <summary>
        /// Null until loadconfigfile runs, and ReapsLogger writes nothing while it is null, so
        /// messages logged before the first config load of an instance are dropped.
        /// </summary>
        private string tracelvl;
        /// <summary>
        /// Holds the latest failure message; successful calls other than PutSmartTag and
        /// RemoveSmartTag leave an earlier message in place, so read RSearchStatus first.
        /// </summary>
        private string m_RSearchError;
        /// <summary>
        /// False until some call succeeds; set true or false by each public operation and by
        /// ReapsException.
        /// </summary>
        private bool m_RSearchStatus = false;
        //End Private variables 
        //Property variables
        public int ouinstance
        {
            // The context properties are write-only: callers set them before calling a method, and
            // nothing here reads them back.
            set { this.m_ouinstance = value; }
        }

        public string role
        {
            set { this.m_role = value; }
        }

        public string user
        {
            set { this.m_user = value; }
        }

        public string format
        {
            set { this.m_format = value; }
        }

        public string start
        {
            set { this.m_start = value; }
        }

        public string rows
        {
            set { this.m_rows = value; }
        }

        public string SearchQuery
        {
            set { this.m_SearchQuery = value; }
        }

        public string TenantCode
        {
            // Must be set before any call that loads config, because it selects which config file
            // is read.
            set { this.m_Tenant = value; }
        }

        public string ComponentCode
        {
            set { this.m_Component = value; }
        }

        public string ActivityCode
        {
            set { this.m_ActivityCode = value; }
        }

        public string ILBOCode
        {
            set { this.m_ILBOCode = value; }
        }

        /// <summary>
        /// Reflects only the last operation; GetAutoSearch, PutSmartTag and the smart-tag getters
        /// set it, and failures anywhere set it false.
        /// </summary>
        public bool RSearchStatus
        {
            get { return this.m_RSearchStatus; }
        }

        public string RSearchError
        {
            get { return this.m_RSearchError; }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Loads the tenant's config file and fills the URL, credential and trace fields. Every
        /// node read below must exist: a missing one gives a null InnerText access, which the catch
        /// turns into an ArgumentException through ReapsException, so a config failure always
        /// leaves this method as an exception.
        /// </summary>
        private void loadconfigfile()
        {
            try
            {
                string configfilepath = System.Environment.GetEnvironmentVariable("REAPS_CONFIG_PATH");
                string repsconfigfilepath = configfilepath + "/reapsconfig" + m_Tenant + ".xml";


                XmlDocument xmlConfigFile = new XmlDocument();
                // With no resolver, external resources such as a DTD referenced by the file are
                // not fetched while it loads.
                xmlConfigFile.XmlResolver = null;
                xmlConfigFile.Load(repsconfigfilepath);

                // Each call reloads all values, so a TenantCode change takes effect at the next
                // operation.
                reapsbaseurl = xmlConfigFile.SelectSingleNode("reaps/baseurl").InnerText;
                paramurl = xmlConfigFile.SelectSingleNode("reaps/parameters").InnerText;
                rooturl = xmlConfigFile.SelectSingleNode("reaps/rooturl").InnerText;
                stagstoreurl = rooturl + "/" + xmlConfigFile.SelectSingleNode("reaps/stagstorecore").InnerText;
                solrauthenticationstatus = xmlConfigFile.SelectSingleNode("reaps/solrauth").InnerText;
                solruser = xmlConfigFile.SelectSingleNode("reaps/solrusr").InnerText;
                solruserpwd = xmlConfigFile.SelectSingleNode("reaps/solrpwd").InnerText;
                tracelvl = xmlConfigFile.SelectSingleNode("reaps/tracelvl").InnerText;

                ReapsLogger("Config File Info:path:" + System.Environment.GetEnvironmentVariable("REAPS_CONFIG_PATH") +
                    " repsconfigfilepath:" + repsconfigfilepath + " reapsbaseurl:" + reapsbaseurl +
                    " paramurl:" + paramurl + " rooturl:" + rooturl + " solrauthenticationstatus:" + solrauthenticationstatus + " tracelvl:" + tracelvl, "Information");
            }
            catch (Exception exLoadConfig)
            {
                ReapsLogger("loadconfigfile:" + exLoadConfig.Message, "Error");
                // Logs first, then rethrows via ReapsException, which also sets status false and
                // the error text before the caller's catch sees it.
                ReapsException(exLoadConfig.Message, "loadconfigfile");
            }
        }

        /// <summary>
        /// Builds a search URL from reapsbaseurl by plain concatenation, so all arguments must
        /// already be URL-ready; the filter joins role_document_type to document_type and keeps
        /// only rows for the given role, where %3D is an encoded equals sign.
        /// </summary>
        private string FormSearchUrl(string searchquery, string outputformat, string startingRow, string noofrows, string role)
        {
            string url;
            url = reapsbaseurl + "qq=" + searchquery + "&wt=" + outputformat + "&start=" + startingRow + "&rows=" + noofrows +
            "&fq={!join+from%3Drole_document_type+to%3Ddocument_type}role:" + role;

            return url;
        }

        /// <summary>
        /// Resolves a search ID to a full query URL. It loads config, asks the parameters URL for
        /// the ID's LOOKUP_QUERY and BOOST_QUERY templates, replaces the context and filterlist
        /// placeholders in both, turns the boost template into bq parameters via BoostQuery, and
        /// joins the lookup template, the user query and paging onto rooturl.
        /// </summary>
        private string GetAutoSearchUrl(string searchid, string searchquery, string outputformat, string startingRow, string noofrows)
        {
            try
            {
                string url = string.Empty;
                string lookupquery = string.Empty;
                string boostquery = string.Empty;
                string parametersearchurl = string.Empty;
                string parampostresult = string.Empty;
                string boostfilter = string.Empty;

                //Load the reaps config file and retreive the 
                //Base URL
                //Parameters URL
                //Hit the parameters URL with Search ID
                //The XML return would be two variables
                //1. Lookupqry
                //2. Boost Query
                ReapsLogger("Loading Config File", "Information");
                // Loading here makes paramurl and rooturl match the current tenant; a config
                // failure throws and is rethrown by this method's catch.
                loadconfigfile();

                // The search ID is appended to the configured parameter URL without escaping.
                parametersearchurl = paramurl + searchid;

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;

                // The reply must be XML shaped as response/result/doc with named str children; if
                // several docs carry LOOKUP_QUERY or BOOST_QUERY, the last one read wins.
                parampostresult = PostRequest(parametersearchurl);
                xmldoc.LoadXml(parampostresult);
                XmlNodeList outernodes = xmldoc.SelectNodes("response/result");

                ReapsLogger("Search ID URL details procesing starts", "Information");
                foreach (XmlNode outernode in outernodes)
                {
                    XmlNodeList innernodes = outernode.SelectNodes("doc");
                    foreach (XmlNode innernode in innernodes)
                    {
                        XmlNodeList simplenodes = innernode.SelectNodes("str");
                        foreach (XmlNode node in simplenodes)
                        {
                            // A str element without a name attribute makes this throw, which ends
                            // in the catch below.
                            string nodename = node.Attributes["name"].Value;
                            string nodevalue = node.InnerText;

                            if (nodename == "LOOKUP_QUERY")
                                lookupquery = nodevalue;

                            if (nodename == "BOOST_QUERY")
                                boostquery = nodevalue;
                        }
                    }
                }

                // An ID with no lookup template throws here; the catch below wraps the message
                // into a second ArgumentException, so GetAutoSearch records it and returns empty.
                if (lookupquery == string.Empty)
                {
                    ReapsException("Invalid Search ID", searchid);
                }
                ReapsLogger("Search ID URL details procesing Ends", "Information");
                // Set the reapscontext variables

                lookupquery = lookupquery.Replace("<ouinstance>", m_ouinstance.ToString());
                boostquery = boostquery.Replace("<ouinstance>", m_ouinstance.ToString());

                lookupquery = lookupquery.Replace("<login_app_rolename>", SolrTerm(m_role.ToString()));
                boostquery = boostquery.Replace("<login_app_rolename>", SolrTerm(m_role.ToString()));

                lookupquery = lookupquery.Replace("<login_app_Username>", SolrTerm(m_user.ToString()));
                boostquery = boostquery.Replace("<login_app_Username>", SolrTerm(m_user.ToString()));

                ReapsLogger("Lookup Query: " + lookupquery, "Information");
                string filterkeyvariable = string.Empty;
                string filterkeyvalue = string.Empty;

                // filterlist is a public field and can be set to null, in which case no filter
                // placeholders are replaced and no boost lookup runs.
                if (this.filterlist != null)
                {
                    ReapsLogger("Filter List Procesing Starts", "Information");
                    //Setting the filter variable
                    foreach (KeyValuePair<string, string> item in filterlist)
                    {
                        ReapsLogger("Filter List  Forming the Placeholder for Key", "Information");

                        // Key "doc_type" replaces every "<doc_type>" in both templates;
                        // placeholders with no matching key stay in the URL literally.
                        filterkeyvariable = "<" + item.Key + ">";
                        ReapsLogger("REAPS Filter Key:" + filterkeyvariable, "Information");

                        // A null or empty value becomes an unescaped "*", a wildcard that lets
                        // that filter match any value.
                        if (item.Value == null || item.Value == "")
                        {
                            filterkeyvalue = "*";
                        }
                        else
                        {
                            filterkeyvalue = SolrTerm(item.Value);
                        }

                        ReapsLogger("REAPS Filter Key Value:" + filterkeyvalue, "Information");
                        lookupquery = lookupquery.Replace(filterkeyvariable, filterkeyvalue);
                        boostquery = boostquery.Replace(filterkeyvariable, filterkeyvalue);
                    }
                    // The boost lookup is a second request, made only when a filter list exists
                    // and the template is not empty.
                    if (boostquery != "")
                    {
                        boostfilter = BoostQuery(boostquery);
                    }
                    ReapsLogger("Filter List Procesing Ends", "Information");

                }
                else
                {
                    ReapsLogger("Filter List is not supplied", "Information");
                }
                // The query has already been through FormatQuery and is percent-encoded here:
                // "a:b" becomes a\:b and then a%5C%3Ab.
                url = rooturl + lookupquery + "&q=" + Uri.EscapeDataString(searchquery) + "&wt=" + outputformat + "&start=" + startingRow + "&rows=" + noofrows + "&defType=edismax" + boostfilter;
                return url;
            }
            catch (Exception exGetAutoSearchUrl)
            {
                ReapsLogger("GetAutoSearchUrl:" + exGetAutoSearchUrl.Message, "Error");
                ReapsException(exGetAutoSearchUrl.Message, "GetAutoSearchUrl");
                return string.Empty;
            }

        }

        private string SetFilters(string lookupqry)
        {
            int i = 0;
            while (i <= filterlist.Count)
            {

                i = i + 1;
            }

            return lookupqry;

        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, quote and apostrophe with entities,
        /// so values can be placed inside the hand-built XML bodies.
        /// </summary>
        private static string XmlText(string value)
        {
            return SecurityElement.Escape(value);
        }

        /// <summary>
        /// Wraps a value as a quoted phrase. Backslashes are doubled before quotes are escaped; the
        /// other order would double the backslashes added for the quotes. Example: a"b\c becomes
        /// "a\"b\\c", and null becomes "".
        /// </summary>
        private static string SolrPhrase(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Puts a backslash before each query-syntax character or whitespace ($0 is the matched
        /// text), then percent-encodes: "a-b" becomes a\-b, then a%5C-b. A null value makes
        /// Regex.Replace throw.
        /// </summary>
        private static string SolrTerm(string value)
        {
            return Uri.EscapeDataString(Regex.Replace(value, @"[\\+\-!():^\[\]""{}~*?|&;/\s]", @"\$0"));
        }

        /// <summary>
        /// Adds a Basic Authorization header only when the config turns auth on; the credential is
        /// user:password in Base64 of the platform default encoding.
        /// </summary>
        private void SetAuthentication(HttpWebRequest request)
        {
            if (solrauthenticationstatus == "ON")
            {
                string authInfo = solruser + ":" + solruserpwd;
                authInfo = System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(authInfo));
                request.Headers["Authorization"] = "Basic " + authInfo;
            }


        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Same as GetAutoSearch with the current format and paging.
        /// </summary>
        public string GetQuickSearch(string searchid, string query)
        {
            return GetAutoSearch(searchid, query);
        }
        /// <summary>
        /// Chains three searches to open a document by id: REAPSDOCID finds the document's type,
        /// DOC_EVENT_SEARCH_ID maps that type to a search ID, and that search ID is then run with
        /// the id filter. It changes m_format and filterlist along the way, and after a full run
        /// "id" is still in filterlist and m_format is "json".
        /// </summary>
        public string GetQuickSearchLaunch(string id)
        {

            string result;
            string query=string.Empty;
            // The indexer overwrites any earlier "id" entry, where Add would throw.
            filterlist["id"] = id;

            // XML is needed so the first two results can be read with XmlDocument.
            m_format = "xml";

            result = GetAutoSearch("REAPSDOCID", query);
            // On failure the temporary filter is removed so filterlist returns to its earlier
            // contents.
            if (!m_RSearchStatus)
            {
                filterlist.Remove("id");
                return result;
            }

            XmlDocument xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.LoadXml(result);

            // Only the first doc's document_type is read; if it is missing, the empty type becomes
            // "*" in the next lookup.
            XmlNode node = xdoc.SelectSingleNode("/response/result/doc/str[@name = 'document_type']");
            string doctype =string.Empty; 
            if (node != null)
            {
                doctype = node.InnerText;
            }

            filterlist.Remove("id");

            // Add throws if the caller's filterlist already holds "document_type"; this method has
            // no catch, so that exception reaches the caller.
            filterlist.Add("document_type", doctype);
            m_format = "xml";
            result = GetAutoSearch("DOC_EVENT_SEARCH_ID", query);
            if (!m_RSearchStatus)
            {
                filterlist.Remove("document_type");
                return result;
            }

            xdoc.LoadXml(result);
            
            // doctype is reused to hold the SEARCH_ID; if that field is absent, the document type
            // itself is used as the search ID below.
            node = xdoc.SelectSingleNode("/response/result/doc/str[@name = 'SEARCH_ID']");
            if (node != null)
            {
                doctype = node.InnerText;
            }

            filterlist.Remove("document_type");

            filterlist.Add("id", id);
            m_format = "json";
            // No status check follows; the result, status and error text all come from this last
            // search.
            result = GetAutoSearch(doctype, query);
            return result;
        }
        /// <summary>
        /// Runs a search by ID: escapes the query, builds the URL through GetAutoSearchUrl, sends a
        /// GET with optional Basic auth and returns the body. Any exception is logged and stored,
        /// status becomes false, and an empty string is returned.
        /// </summary>
        public string GetAutoSearch(string searchid, string query)
        {
            try
            {
                string strurl = string.Empty;
                string resultStr = string.Empty;

                ReapsLogger("REAPS Call Parameters Search ID:" + searchid + "query:" + query, "Information");

                // An empty query becomes match-all "*:*" before the URL is built.
                query = FormatQuery(query);

                strurl = GetAutoSearchUrl(searchid, query, m_format, m_start, m_rows);

                ReapsLogger("REAPS URL:" + strurl, "Information");

                if (strurl.Length == 0)
                {
                    ReapsException("Invalid URL", "GetAutoSearchURL");
                }

                // No method is set, so this is a GET.
                var request = WebRequest.Create(strurl) as HttpWebRequest;

                //Set Authentication
                SetAuthentication(request);

                // GetResponse throws a WebException for error status codes, so the check below
                // only catches other non-200 replies, such as 204.
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception(String.Format(
                        "Server error (HTTP {0}: {1}).",
                        response.StatusCode,
                        response.StatusDescription));

                    System.IO.Stream stream = response.GetResponseStream();

                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);

                    resultStr = sr.ReadToEnd();

                    sr.Close();
                }

                // Status is set true only after the whole body has been read.
                m_RSearchStatus = true;
                return resultStr;

            }
            catch (Exception exReapsAutoSearch)
            {
                ReapsLogger(exReapsAutoSearch.Message, "Error");
                m_RSearchError = exReapsAutoSearch.Message;
                m_RSearchStatus = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Sends a GET (the default method), despite the name, and returns the body; it has no
        /// catch, so failures go to the caller's handler.
        /// </summary>
        private string PostRequest(string requestUrl)
        {
            var request = WebRequest.Create(requestUrl) as HttpWebRequest;

            //Set Authentication
            SetAuthentication(request);

            using (var response = request.GetResponse() as HttpWebResponse)
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new Exception(String.Format(
                    "Server error (HTTP {0}: {1}).",
                    response.StatusCode,
                    response.StatusDescription));


                System.IO.Stream stream = response.GetResponseStream();
                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                string result = sr.ReadToEnd();

                sr.Close();

                return result;
            }

        }

        /// <summary>
        /// Empty input becomes "*:*", which matches all documents. Otherwise six query characters
        /// are backslash-escaped, so "ab/12*" becomes ab\/12\*. Quotes, plus, minus and parentheses
        /// pass through unchanged, and null input throws on the first Replace.
        /// </summary>
        private string FormatQuery(string squery)
        {
            if (squery == string.Empty)
                squery = "*:*";
            else
            {
                //Handling the construct for the search for alphanumeric data to give exact search results
                //Handlig should be done for specail character
                squery = squery.Replace(":", "\\:");
                squery = squery.Replace("^", "\\^");
                squery = squery.Replace("~", "\\~");
                squery = squery.Replace("*", "\\*");
                squery = squery.Replace("?", "\\?");
                squery = squery.Replace("/", "\\/");
            }
            return squery;

        }

        /// <summary>
        /// Runs the filled boost template as a query for up to 10 rows and turns every named str
        /// field of every returned doc into a bq parameter, with weights falling by one from 10.
        /// </summary>
        private string BoostQuery(string boostqry)
        {
            string boostqryresult = string.Empty;
            string resultstr = string.Empty;
            string resultxmlcontent = string.Empty;
            // Worked example: docs with fields a=x and then b=y give "&bq=a:x^10&bq=b:y^9"; with
            // more than ten fields the weights reach zero and go negative.
            long boostvalue = 10;

            resultstr = rooturl + boostqry + "&q=*:*&wt=xml&start=0&rows=10" + "&defType=edismax";
              
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            resultxmlcontent = PostRequest(resultstr);
           
            xmlDoc.LoadXml(resultxmlcontent);
            XmlNodeList outernodes = xmlDoc.SelectNodes("response/result");

            ReapsLogger("BOOST Query details procesing starts", "Information");
            // Parse the inner documents from the search result
            foreach (XmlNode outernode in outernodes)
            {
                XmlNodeList innernodes = outernode.SelectNodes("doc");
                foreach (XmlNode innernode in innernodes)
                {
                    XmlNodeList simplenodes = innernode.SelectNodes("str");
                    foreach (XmlNode node in simplenodes)
                    {
                        string nodename = node.Attributes["name"].Value;
                        string nodevalue = node.InnerText;
                        // Field names and values are joined without escaping.
                        boostqryresult = boostqryresult + "&bq=" + nodename + ":" + nodevalue + "^" + boostvalue;
                        boostvalue = boostvalue - 1;             
                    }
                }
            }

            ReapsLogger("Boost Query Filter: " + boostqryresult, "Information");

            return boostqryresult;

        }

        /// <summary>
        /// Writes a message to a debug file and/or the Application event log, depending on
        /// tracelvl.
        /// </summary>
        private void ReapsLogger(string sEvent, string eventtype)
        {
            // At DEBUGLEVEL2 each call appends two lines, message then type; that level matches
            // none of the event log conditions below.
            if (tracelvl == "DEBUGLEVEL2")
            {
                StreamWriter debugwriter = new StreamWriter(@"c:\reaps_debug.txt", true);
                debugwriter.WriteLine(sEvent);
                debugwriter.WriteLine(eventtype);
                debugwriter.Close();
            }


            // Level Information logs every type, Warning logs warnings and errors, and Error logs
            // only errors; any other level, null included, writes nothing here.
            if ((tracelvl == "Information") || ((tracelvl == "Warning") && ((eventtype == "Warning") || (eventtype == "Error"))) || ((tracelvl == "Error") && (eventtype == "Error")))
            {
                string sSource = "REAPS";
                string sLog = "Application";

                // The event source is created in the Application log on first use.
                if (!System.Diagnostics.EventLog.SourceExists(sSource))
                    System.Diagnostics.EventLog.CreateEventSource(sSource, sLog);

                switch (eventtype)
                {
                    case "Information":
                        System.Diagnostics.EventLog.WriteEntry(sSource, sEvent, System.Diagnostics.EventLogEntryType.Information, 4440);
                        break;
                    case "Warning":
                        System.Diagnostics.EventLog.WriteEntry(sSource, sEvent, System.Diagnostics.EventLogEntryType.Warning, 4440);
                        break;
                    case "Error":
                        System.Diagnostics.EventLog.WriteEntry(sSource, sEvent, System.Diagnostics.EventLogEntryType.Error, 4440);
                        break;
                    // Reached only at level Information with an event type other than the three
                    // known ones.
                    default:
                        System.Console.WriteLine("Error: Failed to create an event in event log.");
                        break;
                }
            }


        }

        /// <summary>
        /// Always throws; status and error text are set first, so they describe the failure even
        /// when the exception is caught.
        /// </summary>
        private void ReapsException(string exceptionmessage, string exceptionsource)
        {
            m_RSearchError = exceptionmessage;
            m_RSearchStatus = false;
            throw new ArgumentException(exceptionmessage, exceptionsource);
        }

        /// <summary>
        /// Wraps caller-supplied field XML in add/doc elements and POSTs it to the given node's
        /// update handler. It returns the response body on 200, an empty string for other
        /// non-throwing replies, or the exception message on failure; success does not change
        /// RSearchStatus.
        /// </summary>
        public string PutDocument(string document, string nodeurl)
        {
            try
            {
                // document is inserted as raw markup, so it must already be well-formed field
                // elements; a null document throws on Trim and ends in the catch.
                string requestuicontent = "";
                requestuicontent = "<add><doc>";
                requestuicontent += document.Trim();
                requestuicontent += "</doc></add>";


                //Load the reaps config file and retreive the 
                loadconfigfile();

                // The target comes from nodeurl, not the config; the config load above only
                // supplies the auth settings.
                string requesturl = nodeurl + "/update?softcommit=true -H";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requesturl);

                //Set Authentication
                SetAuthentication(request);

                request.Method = "POST";

                // ContentLength must be the UTF-8 byte count, not the character count: "é" is one
                // char but two bytes.
                byte[] RequestDocs = System.Text.Encoding.UTF8.GetBytes(requestuicontent);
                request.ContentType = "text/xml";
                request.ContentLength = RequestDocs.Length;
                Stream requeststream = request.GetRequestStream();
                requeststream.Write(RequestDocs, 0, RequestDocs.Length);
                requeststream.Close();

                HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse();

                string result = string.Empty;

                if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    Stream responseStream = httpWebResponse.GetResponseStream();
                    StreamReader streamReader = new StreamReader(responseStream, Encoding.Default);
                    result = streamReader.ReadToEnd();
                    ReapsLogger("PUT Document Result: " + result, "Information");
                    streamReader.Close();
                    responseStream.Close();
                    httpWebResponse.Close();
                }
                return result;
            }
            catch (Exception exPutDocument)
            {
                ReapsLogger(exPutDocument.Message, "Error");
                m_RSearchError = exPutDocument.Message;
                m_RSearchStatus = false;
                return exPutDocument.Message;
            }
        }

        /// <summary>
        /// Fetches stag_ilbo_properties documents for the current component, activity and ILBO
        /// codes from the parameters core. It returns the raw body, or the exception message on
        /// failure, so callers must check RSearchStatus to tell the two apart.
        /// </summary>
        public string GetILBOSmartTagState()
        {

            string searchResults;
            string searchURL;

            // Only a caller-set null triggers this; the default is "json".
            if (m_format == null)
            {
                m_format = "xml";
            }

            // This sits outside the try, so a config failure leaves the method as an
            // ArgumentException instead of a returned message.
            loadconfigfile();
            try
            {
                // %3A is an encoded colon, so q is match-all and the fq filters do the selecting.
                searchURL = rooturl + "/parameters/select?q=*%3A*";
                searchURL += "&fq=DOCUMENT_TYPE:stag_ilbo_properties";
                searchURL += "&fq=stag_compcode:" + m_Component;
                searchURL += "&fq=stag_activitycode:" + m_ActivityCode;
                searchURL += "&fq=stag_ilbocode:" + m_ILBOCode;
                // The three codes are concatenated unescaped, so values with spaces or query
                // characters change the filter.
                searchURL += "&wt=" + m_format + "&start=" + m_start + "&rows=" + m_rows + "&defType=edismax";
                ReapsLogger("REAPS URL:" + searchURL, "Information");

                if (searchURL.Length == 0)
                {
                    ReapsException("Invalid URL", "GetSmartTagKey");
                }

                var request = WebRequest.Create(searchURL) as HttpWebRequest;
                //Set Authentication
                SetAuthentication(request);
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception(String.Format(
                        "Server error (HTTP {0}: {1}).",
                        response.StatusCode,
                        response.StatusDescription));

                    System.IO.Stream stream = response.GetResponseStream();

                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);

                    searchResults = sr.ReadToEnd();

                    sr.Close();
                }

                m_RSearchStatus = true;
                return searchResults;

            }
            catch (Exception exGetILBOSmartTagState)
            {
                ReapsLogger(exGetILBOSmartTagState.Message, "Error");
                m_RSearchError = exGetILBOSmartTagState.Message;
                m_RSearchStatus = false;
                return exGetILBOSmartTagState.Message;
            }

        }

        /// <summary>
        /// Same flow as GetILBOSmartTagState, but selects stag_controls documents: the controls
        /// that can carry tag keys for the current screen codes.
        /// </summary>
        public string GetSmartTagKeys()
        {
            string searchResults;
            string searchURL;

            if (m_format == null)
            {
                m_format = "xml";
            }

            loadconfigfile();
            try
            {
                searchURL = rooturl + "/parameters/select?q=*%3A*";
                searchURL += "&fq=DOCUMENT_TYPE:stag_controls";
                searchURL += "&fq=stag_compcode:" + m_Component;
                searchURL += "&fq=stag_activitycode:" + m_ActivityCode;
                searchURL += "&fq=stag_ilbocode:" + m_ILBOCode;
                searchURL += "&wt=" + m_format + "&start=" + m_start + "&rows=" + m_rows + "&defType=edismax";
                ReapsLogger("REAPS URL:" + searchURL, "Information");

                if (searchURL.Length == 0)
                {
                    ReapsException("Invalid URL", "GetSmartTagKey");
                }

                var request = WebRequest.Create(searchURL) as HttpWebRequest;
                //Set Authentication
                SetAuthentication(request);
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception(String.Format(
                        "Server error (HTTP {0}: {1}).",
                        response.StatusCode,
                        response.StatusDescription));

                    System.IO.Stream stream = response.GetResponseStream();

                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);

                    searchResults = sr.ReadToEnd();

                    sr.Close();
                }

                m_RSearchStatus = true;
                return searchResults;

            }
            catch (Exception exGetSmartTagKeys)
            {
                ReapsLogger(exGetSmartTagKeys.Message, "Error");
                m_RSearchError = exGetSmartTagKeys.Message;
                m_RSearchStatus = false;
                return exGetSmartTagKeys.Message;
            }

        }

        /// <summary>
        /// Lists stag_list entries for one category from the parameters core; the category is
        /// inserted unescaped, and failures return the exception message.
        /// </summary>
        public string GetSmartTagList(string stag_category)
        {
            string searchResults;
            string searchURL;

            if (m_format == null)
            {
                m_format = "xml";
            }

            loadconfigfile();
            try
            {
                searchURL = rooturl + "/parameters/select?q=*%3A*";
                searchURL += "&fq=DOCUMENT_TYPE:stag_list";
                searchURL += "&fq=stag_tag_category:" + stag_category;
                searchURL += "&wt=" + m_format + "&start=" + m_start + "&rows=" + m_rows + "&defType=edismax";
                ReapsLogger("REAPS URL:" + searchURL, "Information");

                if (searchURL.Length == 0)
                {
                    ReapsException("Invalid URL", "GetSmartTagList");
                }

                var request = WebRequest.Create(searchURL) as HttpWebRequest;
                //Set Authentication
                SetAuthentication(request);
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception(String.Format(
                        "Server error (HTTP {0}: {1}).",
                        response.StatusCode,
                        response.StatusDescription));

                    System.IO.Stream stream = response.GetResponseStream();

                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);

                    searchResults = sr.ReadToEnd();

                    sr.Close();
                }

                m_RSearchStatus = true;
                return searchResults;

            }
            catch (Exception exGetSmartTagList)
            {
                ReapsLogger(exGetSmartTagList.Message, "Error");
                m_RSearchError = exGetSmartTagList.Message;
                m_RSearchStatus = false;
                return exGetSmartTagList.Message;
            }
        }

        /// <summary>
        /// Finds tags with the given value and entity in the current OU and returns reshaped XML.
        /// For each tag doc it copies the three screen codes, then adds one controlid, label and
        /// value triple per stagkey_ field, with the label fetched through GetSmartTagKeyLbl.
        /// </summary>
        public string GetSmartTagDocs(string stag_entity, string stag_value)
        {
            string resultStr;

            loadconfigfile();
            try
            {

                string searchurl = stagstoreurl + "/select?q=*:*";
                // Phrase-quoting and then percent-encoding makes the value match as an exact
                // phrase, even with spaces or query characters.
                searchurl = searchurl + "&fq=stag_value:" + Uri.EscapeDataString(SolrPhrase(stag_value));
                searchurl = searchurl + "&fq=stag_entity:" + Uri.EscapeDataString(SolrPhrase(stag_entity));
                searchurl = searchurl + "&fq=stag_ou:" + m_ouinstance;
                // wt is fixed to xml regardless of m_format, because the body is parsed below.
                searchurl = searchurl + "&wt=xml&start=" + m_start + "&rows=" + m_rows + "&defType=edismax";
                ReapsLogger("REAPS URL:" + searchurl, "Information");

                if (searchurl.Length == 0)
                {
                    ReapsException("Invalid URL", "GetSmartTagDocs");
                }

                var request = WebRequest.Create(searchurl) as HttpWebRequest;

                //Set Authentication
                SetAuthentication(request);
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception(String.Format(
                        "Server error (HTTP {0}: {1}).",
                        response.StatusCode,
                        response.StatusDescription));

                    System.IO.Stream stream = response.GetResponseStream();

                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);

                    resultStr = sr.ReadToEnd();

                    sr.Close();
                }

                m_RSearchStatus = true;

                XmlDocument SearchResultDoc = new XmlDocument();
                SearchResultDoc.XmlResolver = null;
                XmlDocument SearchOutDoc = new XmlDocument();

                //Create the response element
                XmlElement responseelement = SearchOutDoc.CreateElement("response");
                SearchOutDoc.AppendChild(responseelement);

                //Create the result element under the response element
                XmlElement resultelement = SearchOutDoc.CreateElement("result");
                resultelement.SetAttribute("name", "response");
                resultelement.SetAttribute("start", "0");
                responseelement.AppendChild(resultelement);

                SearchResultDoc.LoadXml(resultStr);
                XmlNodeList innerdocs = SearchResultDoc.SelectNodes("/response/result/doc");

                int nooftagdocs = 0;
                // Caches labels for this call only, keyed like "entity#comp#act#ilbo#ctl", so
                // repeated controls across docs need one label request each.
                SortedDictionary<string, string> stagkeyidlist = new SortedDictionary<string, string>();

                foreach (XmlNode innerdoc in innerdocs)
                {
                    XmlElement docelement = SearchOutDoc.CreateElement("doc");
                    resultelement.AppendChild(docelement);

                    // A doc missing any of these three fields makes this throw; the catch returns
                    // the message and sets status false.
                    string compcode = innerdoc.SelectSingleNode("str[(@name='stag_compcode')]").InnerXml;
                    string activitycode = innerdoc.SelectSingleNode("str[(@name='stag_activitycode')]").InnerXml;
                    string ilbocode = innerdoc.SelectSingleNode("str[(@name='stag_ilbocode')]").InnerXml;

                    XmlElement compcodeelement = SearchOutDoc.CreateElement("str");
                    compcodeelement.SetAttribute("name", "stag_compcode");
                    compcodeelement.InnerXml = compcode;
                    docelement.AppendChild(compcodeelement);

                    XmlElement activitycodeelement = SearchOutDoc.CreateElement("str");
                    activitycodeelement.SetAttribute("name", "stag_activitycode");
                    activitycodeelement.InnerXml = activitycode;
                    docelement.AppendChild(activitycodeelement);

                    XmlElement ilbocodeelement = SearchOutDoc.CreateElement("str");
                    ilbocodeelement.SetAttribute("name", "stag_ilbocode");
                    ilbocodeelement.InnerXml = ilbocode;
                    docelement.AppendChild(ilbocodeelement);

                    XmlDocument docxml = new XmlDocument();
                    // The doc is loaded into its own document so the absolute path /doc/...
                    // addresses it; inside the original document the root is response.
                    docxml.LoadXml(innerdoc.OuterXml);



                    string stagidxpath = "/doc/str[starts-with(@name,'stagkey_')]";
                    XmlNodeList stagkeynodes = docxml.SelectNodes(stagidxpath);

                    foreach (XmlElement stagkeynode in stagkeynodes)
                    {
                        nooftagdocs++;

                        string stagkeyname = stagkeynode.GetAttribute("name");
                        string stagkeyvalue = stagkeynode.InnerXml;
                        // Drops the 8-character "stagkey_" prefix: "stagkey_txtName" yields
                        // "txtName".
                        string stagcontrolid = stagkeyname.Substring(8, stagkeyname.Length - 8);

                        XmlElement stagcontrolidelement = SearchOutDoc.CreateElement("str");
                        stagcontrolidelement.SetAttribute("name", "stag_controlid");
                        stagcontrolidelement.InnerXml = stagcontrolid;
                        docelement.AppendChild(stagcontrolidelement);

                        // Getting the stag controllable value 

                        string inputstring = stag_entity + "#" + compcode + "#" + activitycode + "#" + ilbocode + "#" + stagcontrolid;
                        string stagkeylabelvalue = "";
                        string stagkeylabel = "";

                        if (stagkeyidlist.TryGetValue(inputstring, out stagkeylabelvalue))
                        {
                            stagkeylabel = stagkeylabelvalue;
                        }
                        else
                        {
                            // This makes its own request and reloads config; if it fails it
                            // returns "Unknown" and sets status false, and the reshaped result is
                            // still returned.
                            stagkeylabel = GetSmartTagKeyLbl(stag_entity, compcode, activitycode, ilbocode, stagcontrolid);
                            stagkeyidlist.Add(inputstring, stagkeylabel);
                        }
                        XmlElement stagcontrollableelement = SearchOutDoc.CreateElement("str");
                        stagcontrollableelement.SetAttribute("name", "stag_controllbl");
                        stagcontrollableelement.InnerXml = stagkeylabel;
                        docelement.AppendChild(stagcontrollableelement);

                        XmlElement stagcontrolvalueelement = SearchOutDoc.CreateElement("str");
                        stagcontrolvalueelement.SetAttribute("name", "stag_controlvalue");
                        stagcontrolvalueelement.InnerXml = stagkeyvalue;
                        docelement.AppendChild(stagcontrolvalueelement);



                    }
                }

                // Counts stagkey_ fields across all docs, not docs: two docs with three keys each
                // give numFound 6.
                resultelement.SetAttribute("numFound", nooftagdocs.ToString());
                // Returned without an XML declaration.
                return SearchOutDoc.InnerXml;
            }

            catch (Exception exReapsSmartTagDocs)
            {
                ReapsLogger(exReapsSmartTagDocs.Message, "Error");
                m_RSearchError = exReapsSmartTagDocs.Message;
                m_RSearchStatus = false;
                return exReapsSmartTagDocs.Message;
            }

        }
        /// <summary>
        /// Looks up a control's label from stag_controls documents by entity, screen codes and
        /// control id, returning the first doc's stag_controllable text or "Unknown" on any
        /// failure, including when no doc matches.
        /// </summary>
        public string GetSmartTagKeyLbl(string stag_entity, string stag_compcode, string stag_activitycode, string stag_ilbocode,string stagcontrolid)
        {
            // Only the entity is phrase-escaped; the codes and control id go in raw, and the
            // spaces around AND are left as literal spaces in the URL string.
            string searchstr = "&fq=(stag_entity:" + Uri.EscapeDataString(SolrPhrase(stag_entity)) + " AND stag_compcode:" + stag_compcode + " AND stag_activitycode:" + stag_activitycode
                + " AND stag_ilbocode:" + stag_ilbocode + " AND stag_controlid:" + stagcontrolid + ")";
            string resultxml;

            if (m_format == null)
            {
                m_format = "xml";
            }

            // Outside the try, so a config failure throws to the caller rather than returning
            // "Unknown".
            loadconfigfile();
            try
            {

                string searchurl = rooturl + "/parameters/select?q=*%3A*";
                searchurl += "&fq=DOCUMENT_TYPE:stag_controls";
                searchurl += searchstr;
                // wt is fixed to xml here, because the body is parsed below.
                searchurl += "&wt=xml&start=" + m_start + "&rows=" + m_rows + "&defType=edismax";
                ReapsLogger("REAPS URL:" + searchurl, "Information");

                if (searchurl.Length == 0)
                {
                    ReapsException("Invalid URL", "GetSmartTagKeyLbl");
                }

                var request = WebRequest.Create(searchurl) as HttpWebRequest;
                //Set Authentication
                SetAuthentication(request);
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception(String.Format(
                        "Server error (HTTP {0}: {1}).",
                        response.StatusCode,
                        response.StatusDescription));

                    System.IO.Stream stream = response.GetResponseStream();

                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);

                    resultxml = sr.ReadToEnd();

                    sr.Close();
                }

                m_RSearchStatus = true;
                XmlDocument SearchResultDoc = new XmlDocument();
                SearchResultDoc.XmlResolver = null;
                SearchResultDoc.LoadXml(resultxml);
                // If no doc or no such field comes back, SelectSingleNode returns null and the
                // InnerXml access throws into the catch.
                return SearchResultDoc.SelectSingleNode("/response/result/doc/str[(@name='stag_controllable')]").InnerXml;

            }
            catch (Exception exGetSmartTagKeyLbl)
            {
                ReapsLogger(exGetSmartTagKeyLbl.Message, "Error");
                m_RSearchError = exGetSmartTagKeyLbl.Message;
                m_RSearchStatus = false;
                return "Unknown";
            }
        }
        /// <summary>
        /// Stores a new tag document in the tag store and returns its generated id, or an empty
        /// string on failure. Each dictionary entry becomes a stagkey_&lt;key&gt; field, the
        /// current user, OU and screen codes are recorded, and the document is committed in the
        /// same request.
        /// </summary>
        public string PutSmartTag(string stagentity, SortedDictionary<string, string> stagContorlValueList, string stagvalue, string stagpubiclprivate)
        {
            try
            {
                // The same six characters FormatQuery escapes; the stored value keeps the
                // backslashes, so "a:b" is saved as a\:b.
                stagvalue = stagvalue.Replace(":", "\\:");
                stagvalue = stagvalue.Replace("^", "\\^");
                stagvalue = stagvalue.Replace("~", "\\~");
                stagvalue = stagvalue.Replace("*", "\\*");
                stagvalue = stagvalue.Replace("?", "\\?");
                stagvalue = stagvalue.Replace("/", "\\/");

                string requestcontent = "";
                // The id is generated here, so it can be returned without parsing the server
                // reply.
                Guid guid = System.Guid.NewGuid();

                requestcontent = "<add><doc>";
                requestcontent += "<field name=\"stag_id\">" + guid + "</field>";
                requestcontent += "<field name=\"stag_entity\">" + XmlText(stagentity) + "</field>";

                foreach (KeyValuePair<string, string> item in stagContorlValueList)
                {
                    // Keys and values are XML-escaped only; a null dictionary or value throws and
                    // is reported through the catch.
                    requestcontent += "<field name=\"stagkey_" + XmlText(item.Key) + "\">" + XmlText(item.Value) + "</field>";
                }

                requestcontent += "<field name=\"stag_value\">" + XmlText(stagvalue) + "</field>";
                // Lowercased because GetSmartTag filters on "pb" and "pr"; a null argument throws
                // into the catch.
                requestcontent += "<field name=\"stag_public_private\">" + XmlText(stagpubiclprivate.ToLower()) + "</field>";
                requestcontent += "<field name=\"stag_user\">" + XmlText(m_user) + "</field>";
                // The OU is an int and needs no escaping.
                requestcontent += "<field name=\"stag_ou\">" + m_ouinstance + "</field>";
                requestcontent += "<field name=\"stag_compcode\">" + XmlText(m_Component) + "</field>";
                requestcontent += "<field name=\"stag_activitycode\">" + XmlText(m_ActivityCode) + "</field>";
                requestcontent += "<field name=\"stag_ilbocode\">" + XmlText(m_ILBOCode) + "</field>";
                // The date is written in DateTime's default string form for the current culture,
                // not in a fixed format.
                requestcontent += "<field name=\"stag_createddate\">" + System.DateTime.UtcNow + "</field>";
                requestcontent += "</doc></add>";


                //Load the reaps config file and retreive the 
                loadconfigfile();

                // Config is loaded only after the body is built, since only the URL and auth
                // settings come from it; a config failure lands in the catch and returns empty.
                string requesturl = stagstoreurl + "/update?commit=true -H";

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requesturl);

                //Set Authentication
                SetAuthentication(request);

                request.Method = "POST";

                byte[] RequestDocs = System.Text.Encoding.UTF8.GetBytes(requestcontent);

                request.ContentType = "text/xml";
                request.ContentLength = RequestDocs.Length;
                Stream requeststream = request.GetRequestStream();
                requeststream.Write(RequestDocs, 0, RequestDocs.Length);
                requeststream.Close();

                // The reply is logged but not parsed; any response that does not throw is treated
                // as success.
                HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse();

                Stream responseStream = httpWebResponse.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream, Encoding.Default);
                string result = streamReader.ReadToEnd();
                ReapsLogger("PUT Smat Tag Result: " + result, "Information");
                streamReader.Close();
                responseStream.Close();
                httpWebResponse.Close();
                // On success the error text holds a success message, so status, not this text,
                // tells the outcome.
                m_RSearchError = "Smart Tag Added Successfully";
                m_RSearchStatus = true;
                return guid.ToString();
            }
            catch (Exception exPutSmartTag)
            {
                ReapsLogger(exPutSmartTag.Message, "Error");
                m_RSearchError = exPutSmartTag.Message;
                m_RSearchStatus = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes a tag only if the current user created it. It fetches the tag by id, compares
        /// stag_user with the current user, then sends a delete-by-query limited to that id, OU and
        /// user. stagid is returned on every path, so only RSearchStatus shows the outcome.
        /// </summary>
        public string RemoveSmartTag(string sentity, string stagid)
        {
            try
            {

                SortedDictionary<string, string> stagkeys = new SortedDictionary<string, string>();
                // XML is needed to parse the lookup; m_format stays "xml" after this call.
                m_format = "xml";
                // An empty dictionary adds no key filters; if the lookup fails it returns empty,
                // LoadXml then throws, and the catch reports it.
                string exResult = GetSmartTag(sentity, stagkeys, stagid);

                XmlDocument SearchResultDoc = new XmlDocument();
                SearchResultDoc.XmlResolver = null;
                SearchResultDoc.LoadXml(exResult);

                XmlNode node = SearchResultDoc.SelectSingleNode("/response/result/doc/str[@name = 'stag_user']");
                string tagCreatedUser = string.Empty;
                if (node != null)
                {
                    tagCreatedUser = node.InnerText;
                }

                // When no tag is found, the creator is empty, so unless m_user is also empty this
                // branch reports a mismatch naming an empty user.
                if (tagCreatedUser != m_user)
                {
                    m_RSearchError = "Tag Created by " + tagCreatedUser + ",Please login as " + tagCreatedUser + " to delete the tag";
                    m_RSearchStatus = false;
                    ReapsLogger(m_RSearchError, "Error");
                    return stagid;
                }

                string requestcontent = "";

                requestcontent = "<delete>";
                // Id and user are quoted phrases, so id abc, OU 3 and user u1 give (stag_id:"abc")
                // AND (stag_ou:3) AND (stag_user:"u1"); the whole query is then XML-escaped for
                // the element text.
                string deletequery = "(stag_id:" + SolrPhrase(stagid) + ") AND (stag_ou:" + m_ouinstance + ") AND (stag_user:" + SolrPhrase(m_user) + ")";
                requestcontent += "<query>" + XmlText(deletequery) + "</query>";
                requestcontent += "</delete>";

                //Load the reaps config file and retreive the 
                loadconfigfile();

                // The commit parameter makes the delete take effect as part of this request.
                string requesturl = stagstoreurl + "/update?commit=true -H";

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requesturl);

                //Set Authentication
                SetAuthentication(request);

                request.Method = "POST";

                byte[] RequestDocs = System.Text.Encoding.UTF8.GetBytes(requestcontent);

                request.ContentType = "text/xml";
                request.ContentLength = RequestDocs.Length;
                Stream requeststream = request.GetRequestStream();
                requeststream.Write(RequestDocs, 0, RequestDocs.Length);
                requeststream.Close();

                HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse();

                Stream responseStream = httpWebResponse.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream, Encoding.Default);
                string result = streamReader.ReadToEnd();
                ReapsLogger("Remove Smat Tag Result: " + result, "Information");
                streamReader.Close();
                responseStream.Close();
                httpWebResponse.Close();
                m_RSearchError = "Smart Tag Removed Successfully";
                m_RSearchStatus = true;
                return stagid;
            }
            catch (Exception exRemoveSmartTag)
            {
                ReapsLogger(exRemoveSmartTag.Message, "Error");
                m_RSearchError = exRemoveSmartTag.Message;
                m_RSearchStatus = false;
                return stagid;
            }
        }
        /// <summary>
        /// Searches the tag store for one entity in the current OU, optionally one tag id, every
        /// given key/value pair, and only tags that are public ("pb") or private ("pr") and owned
        /// by the current user. It returns the raw body in m_format, or empty on failure.
        /// </summary>
        public string GetSmartTag(string stagentity, SortedDictionary<string, string> stagContorlValueList, string stagid)
        {
            string searchResults;
            string searchURL;

            // Outside the try, so a config failure throws to the caller.
            loadconfigfile();
            try
            {
                searchURL = stagstoreurl + "/select?q=*%3A*";
                searchURL = searchURL + "&fq=stag_entity:" + Uri.EscapeDataString(SolrPhrase(stagentity));

                searchURL = searchURL + "&fq=stag_ou:" + m_ouinstance;

                // Only null skips the id filter; an empty string still adds stag_id:"".
                if (stagid != null)
                {
                    searchURL = searchURL + "&fq=stag_id:" + Uri.EscapeDataString(SolrPhrase(stagid));
                }

                foreach (KeyValuePair<string, string> item in stagContorlValueList)
                {
                    // Each key becomes a stagkey_ field name percent-encoded, and each value is an
                    // exact phrase; a null dictionary throws into the catch.
                    searchURL = searchURL + "&fq=stagkey_" + Uri.EscapeDataString(item.Key) + ":" + Uri.EscapeDataString(SolrPhrase(item.Value));
                }
                // The visibility clause is sent with raw parentheses; the owner check uses the
                // quoted current user.
                searchURL += "&fq=((stag_public_private:pb)";
                searchURL = searchURL + "OR ((stag_public_private:pr) AND (stag_user:" + Uri.EscapeDataString(SolrPhrase(m_user)) + ")))";

                // Unlike GetSmartTagDocs, this honours m_format, so callers that parse the result
                // must set it to "xml" first.
                searchURL += "&wt=" + m_format + "&start=" + m_start + "&rows=" + m_rows + "&defType=edismax";
                ReapsLogger("REAPS URL:" + searchURL, "Information");

                if (searchURL.Length == 0)
                {
                    ReapsException("Invalid URL", "GetSmartTag");
                }

                var request = WebRequest.Create(searchURL) as HttpWebRequest;

                //Set Authentication
                SetAuthentication(request);
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new Exception(String.Format(
                        "Server error (HTTP {0}: {1}).",
                        response.StatusCode,
                        response.StatusDescription));

                    System.IO.Stream stream = response.GetResponseStream();

                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);

                    searchResults = sr.ReadToEnd();

                    sr.Close();
                }

                m_RSearchStatus = true;
                return searchResults;

            }
            catch (Exception exGetSmartTag)
            {
                ReapsLogger(exGetSmartTag.Message, "Error");
                m_RSearchError = exGetSmartTag.Message;
                m_RSearchStatus = false;
                return string.Empty;
            }
        }
        #endregion
    }
}
