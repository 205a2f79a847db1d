/*
 * Seeds a Solr server, whose base URL is the first argument or a local default, then runs one
 * search and a round of smart-tag calls, all through a single RSearch instance. The context fields
 * and the filterlist entry are set on that instance before the calls that use them. After each
 * call, Show prints the result along with the status and error the instance holds at that point.
 */
namespace Norvano.ReapSearch.Example
{
    using System;
    using System.Collections.Generic;
    using System.Security;
    using Norvano.ReapSearch.Util;

    // A caller's part: sets RSearch's context and filterlist, seeds Solr through PutDocument, then searches and tags.
    public static class Program
    {
        public static void Main(string[] args)
        {
            string solr = args.Length > 0 ? args[0] : "http://127.0.0.1:8983/solr";

            RSearch search = new RSearch();
            search.ouinstance = 1;
            search.role = "sales";
            search.user = "alice";
            search.ComponentCode = "CRM";
            search.ActivityCode = "CUSTOMER";
            search.ILBOCode = "CUSTMAIN";

            // Seeds the CUSTOMERS search definition: its lookup filters the customers core on the
            // <ouinstance> and <city> placeholders, and its boost reads the favourites core by
            // <login_app_Username>.
            Console.WriteLine("Seeding: " + search.PutDocument(Fields("id", "CUSTOMERS", "SEARCH_ID", "CUSTOMERS",
                "LOOKUP_QUERY", "/customers/select?fq=ou:<ouinstance>&fq=city:<city>",
                "BOOST_QUERY", "/favourites/select?fq=user:<login_app_Username>"), solr + "/parameters"));
            Console.WriteLine("Seeding: " + search.PutDocument(Fields("id", "CUSTCODE", "DOCUMENT_TYPE", "stag_controls",
                "stag_entity", "customer", "stag_compcode", "CRM", "stag_activitycode", "CUSTOMER", "stag_ilbocode", "CUSTMAIN",
                "stag_controlid", "custcode", "stag_controllable", "Customer code"), solr + "/parameters"));
            // Makes C3 a favourite of alice, the user set above.
            Console.WriteLine("Seeding: " + search.PutDocument(Fields("id", "C3", "user", "alice"), solr + "/favourites"));
            // Rows are id, ou, name and city; with ouinstance 1 and city Pune, C1 and C3 fit the
            // lookup filters, while C4, in ou 2, does not.
            string[,] customers = { { "C1", "1", "Asha Rao", "Pune" }, { "C2", "1", "Ravi Nair", "Delhi" }, { "C3", "1", "Meena Iyer", "Pune" }, { "C4", "2", "John Paul", "Pune" } };
            for (int i = 0; i < customers.GetLength(0); i++)
            {
                Console.WriteLine("Seeding: " + search.PutDocument(Fields("id", customers[i, 0], "ou", customers[i, 1],
                    "name", customers[i, 2], "city", customers[i, 3]), solr + "/customers"));
            }

            search.filterlist["city"] = "Pune";
            Show("GetAutoSearch CUSTOMERS, city Pune", search.GetAutoSearch("CUSTOMERS", ""), search);

            SortedDictionary<string, string> controls = new SortedDictionary<string, string>();
            controls["custcode"] = "C3";
            // PR keeps the tag private to its owner, alice; the returned tag id is what the later
            // calls take.
            string tagid = search.PutSmartTag("customer", controls, "vip", "PR");
            Show("PutSmartTag", tagid, search);
            Show("GetSmartTag", search.GetSmartTag("customer", controls, tagid), search);
            Show("GetSmartTagDocs vip", search.GetSmartTagDocs("customer", "vip"), search);
            Show("RemoveSmartTag", search.RemoveSmartTag("customer", tagid), search);
        }

        /// <summary>
        /// Builds Solr field elements from alternating names and values, escaping only the values;
        /// for example (id, C1, city, Pune) gives &lt;field name="id"&gt;C1&lt;/field&gt;&lt;field
        /// name="city"&gt;Pune&lt;/field&gt;.
        /// </summary>
        private static string Fields(params string[] namesAndValues)
        {
            string fields = string.Empty;
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                fields += "<field name=\"" + namesAndValues[i] + "\">" + SecurityElement.Escape(namesAndValues[i + 1]) + "</field>";
            }
            return fields;
        }

        private static void Show(string call, string result, RSearch search)
        {
            Console.WriteLine(call + ": " + result);
            Console.WriteLine("  RSearchStatus " + search.RSearchStatus + ", RSearchError " + search.RSearchError);
        }
    }
}
