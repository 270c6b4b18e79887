using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A patient of a batch, with the patient's individual report or the error that stopped it.
    /// </summary>
    public class DocumentBatchPatient : EntityObject
    {
        private DocumentBatch documentBatch;

        public Guid DocumentBatchPatientUid { get { return (Guid)this["DocumentBatchPatientUid"]; } }
        public Guid PatientUid { get { return (Guid)this["PatientUid"]; } }
        public string PatientReportXml { get { return (string)this["PatientReportXml"]; } set { this["PatientReportXml"] = value; } }
        public string Error { get { return (string)this["Error"]; } set { this["Error"] = value; } }

        /// <summary>The batch, loaded into this patient's context when first read.</summary>
        public DocumentBatch DocumentBatch
        {
            get
            {
                if (this.documentBatch == null)
                    this.documentBatch = this.Context.GetObjectFromTable<DocumentBatch>((Guid)this["DocumentBatchUid"]);
                return this.documentBatch;
            }
        }
    }

    public class DocumentBatchPatientFactory : EntityFactory<DocumentBatchPatient>
    {
        public DocumentBatchPatientFactory(ObjectContext context) : base(context)
        {
        }
    }
}
