/*
 * Builds one batch patient's individual report. It loads the batch patient, its Patient row and
 * its batch, then assembles a PatientIntermediate element from the patient, the given period and
 * document type, and the measure list produced by AggregateReportGenerator.MeasureElements.
 * DocumentBatchIndividual.GenerateFinalPatientReportXml turns that element into the report, which
 * is stored in PatientReportXml. Everything happens inside one ObjectContext, so the save writes
 * what that context loaded and changed.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;
using cyviRix.PQRS.ServerUtil;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace PQRSUtil.Cat1.Service
{
    /// <summary>
    /// Makes one batch patient's individual report and stores it in PatientReportXml.
    /// </summary>
    public class Cat1DocumentCreatorUsingDocumentBatch
    {
        /// <summary>
        /// The patient's intermediate XML is turned into the report by the batch type's Cat1_XSLT.
        /// A batch patient whose Patient row is missing throws.
        /// </summary>
        public void GenerateCat1Document(IDBContext dbContext, Guid documentBatchPatientUid, DateTime reportStart, DateTime reportEnd, Guid ruleMeasureUid, string documentType)
        {
            using (ObjectContext oc = dbContext.GetObjectContext("Cat1DocumentCreatorUsingDocumentBatch.GenerateCat1Document"))
            {
                DocumentBatchPatient batchPatient = new DocumentBatchPatientFactory(oc).FindObject(documentBatchPatientUid);
                Patient patient = oc.GetObjectFromTable<Patient>(batchPatient.PatientUid);
                if (patient == null)
                    throw new DeveloperException("The Patient " + batchPatient.PatientUid.ToString() + " could not be loaded.");

                // The batch is loaded through the batch patient's own context, oc, so the measure
                // lookup below and the final save share one context.
                DocumentBatch documentBatch = batchPatient.DocumentBatch;
                XmlDocument paramsXmlDoc = new XmlDocument();
                paramsXmlDoc.LoadXml(documentBatch.ReportParametersXml);

                // Dates are formatted as four-digit year, month and day, which matches the
                // aggregate intermediate's BirthDate format.
                XElement intermediate = new XElement("PatientIntermediate",
                    new XAttribute("DocumentType", documentType),
                    new XAttribute("FirstName", patient.FirstName),
                    new XAttribute("LastName", patient.LastName),
                    new XAttribute("BirthDate", patient.BirthDate.ToString("yyyy-MM-dd")),
                    new XAttribute("StartDate", reportStart.ToString("yyyy-MM-dd")),
                    new XAttribute("EndDate", reportEnd.ToString("yyyy-MM-dd")),
                    AggregateReportGenerator.MeasureElements(oc, paramsXmlDoc, documentBatch.BatchType));

                // Passes the batch type together with the intermediate XML, in the same order as
                // the host's final command.
                batchPatient.PatientReportXml = new DocumentBatchIndividual().GenerateFinalPatientReportXml(oc, intermediate.ToString(), documentBatch.BatchType);
                // Without this call the report set on batchPatient would be dropped when the
                // context is disposed.
                oc.SaveChanges();
            }
        }
    }
}
