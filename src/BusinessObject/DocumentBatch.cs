/*
 * Maps a DocumentBatch row to typed properties, each read or written by column name through the
 * base class's indexer. It also builds default text from the batch type and a provider. Setting a
 * property marks its column changed, so the context's next SaveChanges writes it.
 * DocumentBatchUid, BatchType and ReportParametersXml have no setter. DocumentBatchFactory only
 * passes its ObjectContext to the base factory, which finds batches in that context.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A batch of patients whose individual documents and aggregate summary are generated together.
    /// </summary>
    public class DocumentBatch : EntityObject
    {
        public Guid DocumentBatchUid { get { return (Guid)this["DocumentBatchUid"]; } }
        public string BatchType { get { return (string)this["BatchType"]; } }
        public string ReportParametersXml { get { return (string)this["ReportParametersXml"]; } }

        public string Description { get { return (string)this["Description"]; } set { this["Description"] = value; } }
        public string SummaryReportIntermediateXml { get { return (string)this["SummaryReportIntermediateXml"]; } set { this["SummaryReportIntermediateXml"] = value; } }
        public string SummaryReportXml { get { return (string)this["SummaryReportXml"]; } set { this["SummaryReportXml"] = value; } }
        public string SummaryReportExportXml { get { return (string)this["SummaryReportExportXml"]; } set { this["SummaryReportExportXml"] = value; } }
        public string SummaryReportExportFilename { get { return (string)this["SummaryReportExportFilename"]; } set { this["SummaryReportExportFilename"] = value; } }
        public string PatientReportBatchExportFilename { get { return (string)this["PatientReportBatchExportFilename"]; } set { this["PatientReportBatchExportFilename"] = value; } }
        public string Aggregate_Error { get { return (string)this["Aggregate_Error"]; } set { this["Aggregate_Error"] = value; } }
        /// <summary>
        /// Nullable, so a row without a rule number reads as null rather than throwing.
        /// </summary>
        public int? Aggregate_RuleNumber { get { return (int?)this["Aggregate_RuleNumber"]; } set { this["Aggregate_RuleNumber"] = value; } }
        /// <summary>
        /// The Null suffix belongs only to the property name: this property and the two below map
        /// to columns without it.
        /// </summary>
        public DateTime? Aggregate_StartDateTimeNull { get { return (DateTime?)this["Aggregate_StartDateTime"]; } set { this["Aggregate_StartDateTime"] = value; } }
        public int? Aggregate_PatientNumberNull { get { return (int?)this["Aggregate_PatientNumber"]; } set { this["Aggregate_PatientNumber"] = value; } }
        public int? Aggregate_TotalPatientNumberNull { get { return (int?)this["Aggregate_TotalPatientNumber"]; } set { this["Aggregate_TotalPatientNumber"] = value; } }
        /// <summary>
        /// This property and Individual_StartDateTimeNull share one column. Unboxing a null column
        /// value to DateTime throws, so read the Null form unless a start is known to be set.
        /// </summary>
        public DateTime Individual_StartDateTime { get { return (DateTime)this["Individual_StartDateTime"]; } set { this["Individual_StartDateTime"] = value; } }
        public DateTime? Individual_StartDateTimeNull { get { return (DateTime?)this["Individual_StartDateTime"]; } set { this["Individual_StartDateTime"] = value; } }

        public string DefaultDescription(string provider, string measureNames)
        {
            // BatchType "Cat3", provider "P1" and measureNames "M1, M2" give "Cat3 report for P1:
            // M1, M2". A null provider or name concatenates as empty text.
            return this.BatchType + " report for " + provider + ": " + measureNames;
        }

        public string DefaultSummaryReportExportFilename(string provider)
        {
            // BatchType "Cat3" and provider "P1" give "Cat3_Summary_P1.xml".
            return this.BatchType + "_Summary_" + provider + ".xml";
        }

        public string DefaultPatientReportBatchExportFilename(string provider)
        {
            // BatchType "Cat3" and provider "P1" give "Cat3_Patients_P1.zip", the zip counterpart
            // of the summary file name.
            return this.BatchType + "_Patients_" + provider + ".zip";
        }
    }

    public class DocumentBatchFactory : EntityFactory<DocumentBatch>
    {
        public DocumentBatchFactory(ObjectContext context) : base(context)
        {
        }
    }
}
