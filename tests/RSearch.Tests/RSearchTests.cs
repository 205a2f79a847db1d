namespace Norvano.ReapSearch.Util.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security;
    using System.Xml;
    using SolrStub;
    using Xunit;

    // Starts the Solr stand-in on a free port and points REAPS_CONFIG_PATH at settings for it.
    public class SolrFixture : IDisposable
    {
        /// <summary>
        /// A Guid-named temp folder, so parallel or earlier runs never share settings files;
        /// Dispose deletes it.
        /// </summary>
        public readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "rsearch-tests-" + Guid.NewGuid());
        public readonly string Root;
        private readonly SolrServer server;

        public SolrFixture()
        {
            Root = "http://127.0.0.1:" + FreePort() + "/solr";
            server = new SolrServer(new Uri(Root).Port, null, null);
            server.Start();
            Directory.CreateDirectory(ConfigPath);
            // An empty tenant writes plain reapsconfig.xml with Solr authentication off; other
            // tenants get their own file, and a tenant without a file is how the failure tests
            // break a call.
            WriteSettings("", Root, "OFF", "", "");
            // The variable is process-wide and is set only after the settings file exists, so no
            // RSearch built later can look in an empty folder.
            Environment.SetEnvironmentVariable("REAPS_CONFIG_PATH", ConfigPath);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void WriteSettings(string tenant, string root, string auth, string user, string password)
        {
            File.WriteAllText(Path.Combine(ConfigPath, "reapsconfig" + tenant + ".xml"),
                "<reaps><baseurl>" + root + "/documents/select?</baseurl><parameters>" + root + "/parameters/select?wt=xml&amp;q=SEARCH_ID:</parameters>" +
                "<rooturl>" + root + "</rooturl><stagstorecore>stagstore</stagstorecore><solrauth>" + auth + "</solrauth>" +
                "<solrusr>" + user + "</solrusr><solrpwd>" + password + "</solrpwd><tracelvl>Error</tracelvl></reaps>");
        }

        public void Dispose()
        {
            // The server is stopped before its settings folder is deleted, which also ends its
            // serving thread.
            server.Stop();
            Directory.Delete(ConfigPath, true);
        }
    }

    public class RSearchTests : IClassFixture<SolrFixture>
    {
        private readonly SolrFixture solr;

        public RSearchTests(SolrFixture solr)
        {
            this.solr = solr;
        }

        /// <summary>
        /// Every caller gets ouinstance 1 and role sales, which the seeded lookups filter on. The
        /// xml format makes answers parseable by Values.
        /// </summary>
        private static RSearch Caller(string user)
        {
            RSearch search = new RSearch();
            search.ouinstance = 1;
            search.role = "sales";
            search.user = user;
            search.format = "xml";
            return search;
        }

        /// <summary>
        /// Seeding goes through a bare RSearch with no context set; the assertion on status 0 makes
        /// a failed post fail the test at once instead of surfacing as a wrong search result later.
        /// </summary>
        private void Put(string core, params string[] namesAndValues)
        {
            string fields = string.Empty;
            for (int i = 0; i < namesAndValues.Length; i += 2)
                fields += "<field name=\"" + namesAndValues[i] + "\">" + SecurityElement.Escape(namesAndValues[i + 1]) + "</field>";
            Assert.Contains("<int name=\"status\">0</int>", new RSearch().PutDocument(fields, solr.Root + "/" + core));
        }

        /// <summary>
        /// Returns the named str fields of every result doc in document order. Both ordering and
        /// absence are therefore checked by comparing whole lists.
        /// </summary>
        private static List<string> Values(string xml, string field)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.SelectNodes("/response/result/doc/str[@name='" + field + "']").Cast<XmlNode>().Select(n => n.InnerText).ToList();
        }

        /// <summary>
        /// With ou 1, role sales and city Pune, the lookup keeps D1, D2 and D6: D3 is in Delhi, D4
        /// in ou 2 and D5 has role admin. The boost core marks D6 and D2 for alice and D1 for bob.
        /// </summary>
        private void SeedCustomers()
        {
            Put("parameters", "id", "T1", "SEARCH_ID", "T1",
                "LOOKUP_QUERY", "/t1data/select?fq=ou:<ouinstance>&fq=role:<login_app_rolename>&fq=city:<city>",
                "BOOST_QUERY", "/t1boost/select?fq=user:<login_app_Username>");
            Put("t1data", "id", "D1", "ou", "1", "role", "sales", "city", "Pune", "name", "Asha R:1");
            Put("t1data", "id", "D2", "ou", "1", "role", "sales", "city", "Pune", "name", "Ravi");
            Put("t1data", "id", "D3", "ou", "1", "role", "sales", "city", "Delhi", "name", "Meena");
            Put("t1data", "id", "D4", "ou", "2", "role", "sales", "city", "Pune", "name", "John");
            Put("t1data", "id", "D5", "ou", "1", "role", "admin", "city", "Pune", "name", "Mary");
            Put("t1data", "id", "D6", "ou", "1", "role", "sales", "city", "Pune", "name", "Kiran");
            Put("t1boost", "id", "D6", "user", "alice");
            Put("t1boost", "id", "D2", "user", "alice");
            Put("t1boost", "id", "D1", "user", "bob");
        }

        [Fact]
        public void GetAutoSearch_SelectsByPlaceholdersAndOrdersByBoostQuery()
        {
            SeedCustomers();
            RSearch search = Caller("alice");
            search.filterlist["city"] = "Pune";
            // alice's boosted D6 and D2 are expected ahead of the unboosted D1.
            Assert.Equal(new[] { "D6", "D2", "D1" }, Values(search.GetAutoSearch("T1", ""), "id"));
            Assert.True(search.RSearchStatus);

            // A blank city is expected to lift the city filter rather than match an empty city, so
            // D3 from Delhi appears, after the boosted documents.
            search.filterlist["city"] = "";
            Assert.Equal(new[] { "D6", "D2", "D1", "D3" }, Values(search.GetQuickSearch("T1", ""), "id"));

            Put("t1data", "id", "D7", "ou", "1", "role", "sales", "city", "Daman & Diu", "name", "Uma");
            search.filterlist["city"] = "Daman & Diu";
            Assert.Equal(new[] { "D7" }, Values(search.GetAutoSearch("T1", ""), "id"));

            // Returning nothing shows the role went over as one value. Unescaped, sales manager
            // would parse as role:sales OR manager and find every sales document.
            search.role = "sales manager";
            Assert.Empty(Values(search.GetAutoSearch("T1", ""), "id"));
        }

        [Fact]
        public void GetQuickSearch_EscapesTheQueryText()
        {
            SeedCustomers();
            RSearch search = Caller("alice");
            search.filterlist["city"] = "Pune";
            // Escaped, R:1 is a bare term matching the word R:1 in D1's name "Asha R:1".
            // Unescaped, it would be read as field R with value 1 and find nothing.
            Assert.Equal(new[] { "D1" }, Values(search.GetQuickSearch("T1", "R:1"), "id"));
            Assert.True(search.RSearchStatus);
            // The words Ravi and Kiran match D2 and D6 by name, and the & matches no word; D6
            // precedes D2 as in the boosted order above.
            Assert.Equal(new[] { "D6", "D2" }, Values(search.GetQuickSearch("T1", "Ravi & Kiran"), "id"));
        }

        [Fact]
        public void GetQuickSearchLaunch_FindsTheDocumentThroughItsTypesSearch()
        {
            // With only REAPSDOCID defined and no launchdocs documents, the call fails, returns an
            // empty string and is expected to leave filterlist empty.
            Put("parameters", "id", "REAPSDOCID", "SEARCH_ID", "REAPSDOCID", "LOOKUP_QUERY", "/launchdocs/select?fq=id:<id>");
            RSearch search = Caller("alice");
            Assert.Equal(string.Empty, search.GetQuickSearchLaunch("INV-1"));
            Assert.False(search.RSearchStatus);
            Assert.Empty(search.filterlist);

            // The seeds form a chain: INV-1 in launchdocs has type invoice, event E2 maps invoice
            // to the INVOICES search, and that search finds INV-1 in the invoices core. ORD-1, E1
            // and INV-0 are distractors that must not be picked.
            Put("parameters", "id", "DOC_EVENT_SEARCH_ID", "SEARCH_ID", "DOC_EVENT_SEARCH_ID", "LOOKUP_QUERY", "/launchevents/select?fq=document_type:<document_type>");
            Put("parameters", "id", "INVOICES", "SEARCH_ID", "INVOICES", "LOOKUP_QUERY", "/invoices/select?fq=id:<id>");
            Put("launchdocs", "id", "INV-1", "document_type", "invoice");
            Put("launchdocs", "id", "ORD-1", "document_type", "order");
            Put("launchevents", "id", "E1", "document_type", "order", "SEARCH_ID", "ORDERS");
            Put("launchevents", "id", "E2", "document_type", "invoice", "SEARCH_ID", "INVOICES");
            Put("invoices", "id", "INV-0", "amount", "50");
            Put("invoices", "id", "INV-1", "amount", "100");

            string invoice = "{\"responseHeader\":{\"status\":0},\"response\":{\"numFound\":1,\"start\":0,\"docs\":[{\"id\":\"INV-1\",\"amount\":\"100\"}]}}";
            Assert.Equal(invoice, search.GetQuickSearchLaunch("INV-1"));
            Assert.True(search.RSearchStatus);
            // Repeating the call must give the same answer, so nothing the first call leaves on
            // the instance may change the second.
            Assert.Equal(invoice, search.GetQuickSearchLaunch("INV-1"));

            // There is no reapsconfigMISSING.xml, so the settings cannot be read and the call
            // fails.
            search.TenantCode = "MISSING";
            Assert.Equal(string.Empty, search.GetQuickSearchLaunch("INV-1"));
            Assert.False(search.RSearchStatus);
        }

        [Fact]
        public void PutDocument_PostsWhatASearchFinds()
        {
            Put("parameters", "id", "PUTDOCS", "SEARCH_ID", "PUTDOCS", "LOOKUP_QUERY", "/putdocs/select?fq=ou:<ouinstance>");
            RSearch search = Caller("alice");
            // P1 carries ou 1, matching Caller's ouinstance, so the PUTDOCS lookup filtered on
            // <ouinstance> finds it.
            string answer = search.PutDocument("<field name=\"id\">P1</field><field name=\"ou\">1</field>", solr.Root + "/putdocs");
            Assert.Contains("<int name=\"status\">0</int>", answer);
            Assert.Equal(new[] { "P1" }, Values(search.GetAutoSearch("PUTDOCS", ""), "id"));
        }

        [Fact]
        public void SmartTagParameters_ReturnTheirDocumentTypeForTheScreenOnly()
        {
            // Each of these getters must return only its own document type and match the screen
            // codes or category: S2 differs in ILBO code, K2 in component code, and L2 in
            // category.
            Put("parameters", "id", "S1", "DOCUMENT_TYPE", "stag_ilbo_properties", "stag_compcode", "PC", "stag_activitycode", "PA", "stag_ilbocode", "PI");
            Put("parameters", "id", "S2", "DOCUMENT_TYPE", "stag_ilbo_properties", "stag_compcode", "PC", "stag_activitycode", "PA", "stag_ilbocode", "OTHER");
            Put("parameters", "id", "K1", "DOCUMENT_TYPE", "stag_controls", "stag_compcode", "PC", "stag_activitycode", "PA", "stag_ilbocode", "PI");
            Put("parameters", "id", "K2", "DOCUMENT_TYPE", "stag_controls", "stag_compcode", "OTHER", "stag_activitycode", "PA", "stag_ilbocode", "PI");
            Put("parameters", "id", "L1", "DOCUMENT_TYPE", "stag_list", "stag_tag_category", "colours");
            Put("parameters", "id", "L2", "DOCUMENT_TYPE", "stag_list", "stag_tag_category", "sizes");

            RSearch search = Caller("alice");
            search.ComponentCode = "PC";
            search.ActivityCode = "PA";
            search.ILBOCode = "PI";
            Assert.Equal(new[] { "S1" }, Values(search.GetILBOSmartTagState(), "id"));
            Assert.Equal(new[] { "K1" }, Values(search.GetSmartTagKeys(), "id"));
            Assert.Equal(new[] { "L1" }, Values(search.GetSmartTagList("colours"), "id"));
            Assert.True(search.RSearchStatus);
        }

        /// <summary>
        /// Builds the key set in a SortedDictionary, so keys are ordered by the default string
        /// comparer rather than by argument order.
        /// </summary>
        private static SortedDictionary<string, string> Keys(params string[] namesAndValues)
        {
            SortedDictionary<string, string> keys = new SortedDictionary<string, string>();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                keys[namesAndValues[i]] = namesAndValues[i + 1];
            return keys;
        }

        [Fact]
        public void GetSmartTag_FindsPublicTagsForAllAndPrivateOnesForTheirOwner()
        {
            RSearch alice = Caller("alice");
            // PB marks the tag as public and PR as private to its creator.
            string open = alice.PutSmartTag("order", Keys("ordno", "O1"), "urgent", "PB");
            Assert.True(alice.RSearchStatus);
            string own = alice.PutSmartTag("order", Keys("ordno", "O1"), "mine", "PR");
            string other = alice.PutSmartTag("order", Keys("ordno", "O2"), "urgent", "PB");

            // alice sees both her O1 tags, public and private, in creation order. bob sees only
            // the public one; looking up by tag id with no keys still finds the tag on O2.
            Assert.Equal(new[] { open, own }, Values(alice.GetSmartTag("order", Keys("ordno", "O1"), null), "stag_id"));
            Assert.Equal(new[] { open }, Values(Caller("bob").GetSmartTag("order", Keys("ordno", "O1"), null), "stag_id"));
            Assert.Equal(new[] { other }, Values(Caller("bob").GetSmartTag("order", new SortedDictionary<string, string>(), other), "stag_id"));

            // The non-ASCII user and the & in the key value test escaping. José Luis must not see
            // José's private tag: read as two clauses, the name would match José's tag through its
            // first word.
            Caller("José").PutSmartTag("order", Keys("ordno", "O&3"), "café", "PR");
            Assert.Equal(new[] { "café" }, Values(Caller("José").GetSmartTag("order", Keys("ordno", "O&3"), null), "stag_value"));
            Assert.Empty(Values(Caller("José Luis").GetSmartTag("order", Keys("ordno", "O&3"), null), "stag_id"));
        }

        [Fact]
        public void GetSmartTagDocs_ListsEachKeyWithItsLabel()
        {
            Put("parameters", "id", "LBL1", "DOCUMENT_TYPE", "stag_controls", "stag_entity", "invoice", "stag_compcode", "FIN",
                "stag_activitycode", "BILL", "stag_ilbocode", "INVMAIN", "stag_controlid", "invno", "stag_controllable", "Invoice number");
            RSearch search = Caller("alice");
            search.ComponentCode = "FIN";
            search.ActivityCode = "BILL";
            search.ILBOCode = "INVMAIN";
            search.PutSmartTag("invoice", Keys("invno", "I7", "region", "south"), "overdue", "pb");

            // The single doc holds one id, label and value triple per key, and numFound gives the
            // key count of 2. region has no stag_controls document, so its label is expected as
            // Unknown. This is an exact string comparison, attribute order included.
            Assert.Equal("<response><result name=\"response\" start=\"0\" numFound=\"2\"><doc>" +
                "<str name=\"stag_compcode\">FIN</str><str name=\"stag_activitycode\">BILL</str><str name=\"stag_ilbocode\">INVMAIN</str>" +
                "<str name=\"stag_controlid\">invno</str><str name=\"stag_controllbl\">Invoice number</str><str name=\"stag_controlvalue\">I7</str>" +
                "<str name=\"stag_controlid\">region</str><str name=\"stag_controllbl\">Unknown</str><str name=\"stag_controlvalue\">south</str>" +
                "</doc></result></response>", search.GetSmartTagDocs("invoice", "overdue"));

            // The & in the entity and tag value checks escaping both in the stored label lookup
            // and in the tag search.
            Put("parameters", "id", "LBL2", "DOCUMENT_TYPE", "stag_controls", "stag_entity", "R&D", "stag_compcode", "FIN",
                "stag_activitycode", "BILL", "stag_ilbocode", "INVMAIN", "stag_controlid", "projno", "stag_controllable", "Project");
            search.PutSmartTag("R&D", Keys("projno", "P8"), "Q&A", "pb");
            Assert.Contains("<str name=\"stag_controllbl\">Project</str><str name=\"stag_controlvalue\">P8</str>", search.GetSmartTagDocs("R&D", "Q&A"));
        }

        [Fact]
        public void RemoveSmartTag_RemovesTheOwnersTagAndRefusesOthers()
        {
            // alice is built without Caller, so she has no role and no format set. Removing her
            // own tag below must still work.
            RSearch alice = new RSearch();
            alice.ouinstance = 1;
            alice.user = "alice";
            string tag = alice.PutSmartTag("receipt", Keys("rcpno", "R1"), "checked", "pb");

            RSearch bob = Caller("bob");
            // A refused remove still returns the tag id, so callers must check RSearchStatus and
            // RSearchError; the tag is expected to stay findable by id.
            Assert.Equal(tag, bob.RemoveSmartTag("receipt", tag));
            Assert.False(bob.RSearchStatus);
            Assert.Equal("Tag Created by alice,Please login as alice to delete the tag", bob.RSearchError);
            Assert.Equal(new[] { tag }, Values(bob.GetSmartTag("receipt", Keys(), tag), "stag_id"));

            Assert.Equal(tag, alice.RemoveSmartTag("receipt", tag));
            Assert.True(alice.RSearchStatus);
            Assert.Empty(Values(bob.GetSmartTag("receipt", Keys(), tag), "stag_id"));

            // José uses lowercase pr and a non-ASCII name, and must still be able to remove his
            // own tag.
            RSearch jose = Caller("José");
            tag = jose.PutSmartTag("receipt", Keys("rcpno", "R2"), "checked", "pr");
            jose.RemoveSmartTag("receipt", tag);
            Assert.Empty(Values(jose.GetSmartTag("receipt", Keys(), tag), "stag_id"));
        }

        [Fact]
        public void Failures_LeaveRSearchStatusFalse()
        {
            RSearch search = Caller("alice");
            // An unknown search id gives an empty answer and an error starting with Invalid Search
            // ID.
            Assert.Equal(string.Empty, search.GetAutoSearch("NO_SUCH_SEARCH", ""));
            Assert.False(search.RSearchStatus);
            Assert.StartsWith("Invalid Search ID", search.RSearchError);

            search.TenantCode = "MISSING";
            Assert.Equal(string.Empty, search.GetAutoSearch("T1", ""));
            Assert.False(search.RSearchStatus);

            string root = "http://127.0.0.1:" + SolrFixture.FreePort() + "/solr";
            SolrServer secured = new SolrServer(new Uri(root).Port, "solr", "secret");
            secured.Start();
            try
            {
                search.TenantCode = "AUTH";
                solr.WriteSettings("AUTH", root, "ON", "solr", "secret");
                search.GetSmartTagList("colours");
                Assert.True(search.RSearchStatus);
                // Rewriting the settings between calls is expected to take effect, so the wrong
                // password yields a 401 and RSearchStatus false.
                solr.WriteSettings("AUTH", root, "ON", "solr", "guess");
                search.GetSmartTagList("colours");
                Assert.False(search.RSearchStatus);
            }
            finally
            {
                // Stops the secured server even if an assertion fails.
                secured.Stop();
            }
        }
    }
}
