/*
 * Answers a drill-down request from a batch summary. It parses a query string for the batch and
 * measure, loads the batch's stored SummaryReportIntermediateXml, and returns a PatientDetail
 * element. That element holds the intermediate's Patient elements when the measure is among its
 * Measure elements, and none otherwise. The class opens its own context per call and keeps no
 * state.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace cyviRix.PQRS.ServerUtil
{
    public class PQRSAggregateMisc : IDisposable
    {
        /// <summary>
        /// The patients behind one measure's total of a batch's summary, taken from the batch's
        /// intermediate XML. The query string gives DocumentBatchUid (quotes allowed) and MeasureID.
        /// </summary>
        public string GenerateAggregateSummaryPatientDetailDocument(string queryString)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(queryString);
            // "DocumentBatchUid='…'&MeasureID=101" gives the Guid with its quotes trimmed. If the
            // key is absent, ParseQueryString gives null and Trim throws.
            Guid documentBatchUid = new Guid(query["DocumentBatchUid"].Trim('\''));
            string measureID = query["MeasureID"];

            using (ObjectContext oc = new DBContext().GetObjectContext("PQRSAggregateMisc.GenerateAggregateSummaryPatientDetailDocument"))
            {
                // If the summary intermediate has not been generated yet, the null text makes
                // XElement.Parse throw.
                XElement intermediate = XElement.Parse(oc.GetObjectFromTable<DocumentBatch>(documentBatchUid).SummaryReportIntermediateXml);
                bool measured = intermediate.Elements("Measure").Any(measure => (string)measure.Attribute("ID") == measureID);
                // A missing MeasureID leaves measureID null, and XAttribute rejects a null value
                // with an exception. Any measure that is present gets the same full patient list,
                // while an absent one gives an element with only its two attributes, because
                // XElement ignores null content.
                return new XElement("PatientDetail",
                    new XAttribute("DocumentBatchUid", documentBatchUid),
                    new XAttribute("MeasureID", measureID),
                    measured ? intermediate.Elements("Patient") : null).ToString();
            }
        }

        public void Dispose()
        {
        }
    }
}
