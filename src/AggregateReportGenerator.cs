/*
 * Builds a batch's aggregate intermediate XML. It loads the DocumentBatch row and reads StartDate,
 * EndDate, Provider and MeasureUid from its ReportParametersXml. The measure UIDs become Measure
 * elements through DocumentBatchAggregate.GetMeasureIDs, and a Patient element is added for each
 * batch patient that has a report and no error. MeasureElements is shared with the Cat1
 * individual-report creator, so both documents list measures the same way. Each call opens its own
 * DBContext and ObjectContext, so the class keeps no state and Dispose has nothing to release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace cyviRix.PQRS.ServerUtil
{
    /// <summary>
    /// The aggregate generator of the seeded batch types. The intermediate XML holds the batch's
    /// reporting period, provider and measures, and each patient of the batch that has an
    /// individual report and no error.
    /// </summary>
    public class AggregateReportGenerator : IAggregateReportGenerator
    {
        public string GenerateDocument(Guid documentBatchUid)
        {
            using (ObjectContext oc = new DBContext().GetObjectContext("AggregateReportGenerator.GenerateDocument"))
            {
                DocumentBatch documentBatch = oc.GetObjectFromTable<DocumentBatch>(documentBatchUid);
                XmlDocument paramsXmlDoc = new XmlDocument();
                // Malformed parameters XML makes LoadXml throw, and nothing is built.
                paramsXmlDoc.LoadXml(documentBatch.ReportParametersXml);

                XElement document = new XElement("AggregateIntermediate",
                    new XAttribute("DocumentBatchUid", documentBatchUid),
                    new XAttribute("StartDate", DocumentBatchAggregate.GetXmlValue<string>(paramsXmlDoc, "/parameters/StartDate", "")),
                    new XAttribute("EndDate", DocumentBatchAggregate.GetXmlValue<string>(paramsXmlDoc, "/parameters/EndDate", "")),
                    new XAttribute("Provider", DocumentBatchAggregate.GetXmlValue<string>(paramsXmlDoc, "/parameters/Provider", "")),
                    MeasureElements(oc, paramsXmlDoc, documentBatch.BatchType));

                // With Qualifier.Format, the null {1} compared with != and = turns into IS NOT
                // NULL and IS NULL, so patients still in progress or stopped by an error are left
                // out.
                foreach (DocumentBatchPatient batchPatient in new DocumentBatchPatientFactory(oc).Find("DocumentBatchUid = {0} and PatientReportXml != {1} and Error = {1}", documentBatchUid, null))
                {
                    Patient patient = oc.GetObjectFromTable<Patient>(batchPatient.PatientUid);
                    // BirthDate is written as year-month-day with four, two and two digits, the
                    // same format the individual intermediate uses.
                    document.Add(new XElement("Patient",
                        new XAttribute("Uid", patient.PatientUid),
                        new XAttribute("FirstName", patient.FirstName),
                        new XAttribute("LastName", patient.LastName),
                        new XAttribute("BirthDate", patient.BirthDate.ToString("yyyy-MM-dd"))));
                }
                return document.ToString();
            }
        }

        /// <summary>A Measure element for each MeasureID of the batch type among the parameters' MeasureUid.</summary>
        internal static IEnumerable<XElement> MeasureElements(ObjectContext oc, XmlDocument paramsXmlDoc, string batchType)
        {
            string measureIDs = DocumentBatchAggregate.GetMeasureIDs(oc, DocumentBatchAggregate.GetXmlValue<string>(paramsXmlDoc, "/parameters/MeasureUid", ""), batchType);
            // Splits the comma-separated IDs and drops empty pieces: "101,,205" gives two Measure
            // elements, and an empty string gives none. GetMeasureIDs has already run here, so
            // enumerating the result later does not touch oc.
            return measureIDs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => new XElement("Measure", new XAttribute("ID", id)));
        }

        public void Dispose()
        {
        }
    }
}
