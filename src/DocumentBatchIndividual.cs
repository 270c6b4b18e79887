/*
 * Runs one document batch as a service task. Start takes the database context from the supplied
 * contexts and the batch id from the first parameter, stores them through Init and calls
 * ProcessBatch. ProcessBatch stamps the start time, clears earlier errors and generates a document
 * for each selected patient, using settings read from the batch's parameter XML. A patient that
 * fails gets its error saved and the loop moves on, and the Cancel flag stops the loop between
 * patients. Two counters feed the status properties, and the public render methods transform
 * report XML with XSL stored on the matching ListRuleMeasure.
 */
#region Imports

using System;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Service;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Database;
using PQRSUtil.Cat1.Service;
using cyviRix.Framework.Exceptions;
using System.Xml;
using Neo.Framework;
using log4net;
using cyviRix.Framework.Util;

#endregion

namespace cyviRix.PQRS.ServerUtil
{
    public class DocumentBatchIndividual : DocumentBatchService, IServiceTask
    {
        private ILog logger = Logging.MyLogger;
        /// <summary>
        /// Number of patients selected for the current run; it is set when the list loads and read
        /// by the status properties, where zero means there is nothing to report yet.
        /// </summary>
        int _totalInBatch = 0;
        /// <summary>
        /// Patients started so far, including the one in progress, because it is incremented before
        /// each generation attempt.
        /// </summary>
        int _totalCompleted = 0;

        public DocumentBatchIndividual()
        {
        }

        /// <summary>
        /// Runs the ClearDocumentBatchErrors data store command for the given batch in its own
        /// object context; since the context and id are arguments, it works without Init having
        /// been called.
        /// </summary>
        public void ClearBatchErrors(IDBContext dbContext, System.Guid documentBatchUid)
        {
            using (ObjectContext objectContext = dbContext.GetObjectContext("DocumentBatchServerUtil.ClearBatchErrors"))
            {
                DataStoreCommand dsCommand = new DataStoreCommand("ClearDocumentBatchErrors");
                dsCommand.AddParameter("@documentBatchUid", documentBatchUid);
                objectContext.ExecuteNonQuery(dsCommand);
            }
        }

        /// <summary>
        /// Needs Init to have set DBContext and DocumentBatchUid, and throws if the batch row
        /// cannot be loaded.
        /// </summary>
        protected void ProcessBatch()
        {
            using (ObjectContext objectContext = DBContext.GetObjectContext("ProcessBatch"))
            {
                cyviRix.Prm.BusinessObject.DocumentBatch documentBatch = objectContext.GetObjectFromTable<cyviRix.Prm.BusinessObject.DocumentBatch>(DocumentBatchUid, ObjectContext.LoadRules.All);
                if (documentBatch == null)
                    throw new DeveloperException("Could not load DocumentBatch " + DocumentBatchUid.ToString());

                // The start time is saved right away, before the patient loop, so the marker is
                // stored while patients are processed; ClearGenerating in the base class resets
                // this same field.
                documentBatch.Individual_StartDateTime = DateTime.Now;
                documentBatch.Context.SaveChanges();

                //Clear all the existing errors
                this.ClearBatchErrors(DBContext, DocumentBatchUid);
                // Runs after the errors are cleared, and its patient query selects partly by the
                // Error value, so this order decides which patients the query sees.
                this.GenerateCat1DocumentForBatchPatients(documentBatch.BatchType);

                // Clearing the marker records that the run finished. If the patient step throws,
                // for example when parameter validation fails, control leaves before this line and
                // before Complete, so the marker stays set.
                documentBatch.Individual_StartDateTimeNull = null;
                objectContext.SaveChanges();
            }

            // Reports the task as finished to the service task manager after the batch's object
            // context has been disposed.
            ServiceTaskManager.Complete(this);
        }

        /// <summary>
        /// Used for generating final patient report
        /// </summary>
        public string GenerateFinalPatientReportXml(ObjectContext oc, string intermediateXml, string batchType)
        {
            // Parsing first makes malformed intermediate XML fail with an XmlException before the
            // measure lookup; the transform itself works on the original string.
            XmlDocument document = new XmlDocument();
            document.LoadXml(intermediateXml);

            // The batch type is used as the ListRuleMeasure name, whose Cat1_XSLT supplies the
            // stylesheet; a missing record throws.
            cyviRix.Prm.BusinessObject.ListRuleMeasure listRuleMeasure = (new cyviRix.Prm.BusinessObject.ListRuleMeasureFactory(oc)).FindFirst("Name = {0}", batchType);
            if (listRuleMeasure == null)
                throw new DeveloperException("Null or Invalid ListRuleMeasure record. BatchType = " + batchType);

            return XmlTransform.Transform(intermediateXml, listRuleMeasure.Cat1_XSLT);
        }

        /// <summary>
        /// Returns the stored patient report as HTML. With xml false it first tries the measure's
        /// Cat1_XSL; when xml is true, the measure or its XSL is missing, or the transform yields
        /// an empty string, it falls back to RenderXmlToHtml on the raw XML.
        /// </summary>
        public string GetIndividualHtml(IDBContext dbContext, Guid documentBatchPatientUid, bool xml)
        {
            using (ObjectContext objectContext = dbContext.GetObjectContext("GetIndividualHtml"))
            {
                FetchSpecification fs = new FetchSpecification(typeof(DocumentBatchPatient));
                fs.Qualifier = Neo.Core.Qualifier.Format("DocumentBatchPatientUid={0}", documentBatchPatientUid);
                // Spanning DocumentBatch loads the parent batch together with the patient, which
                // the measure lookup below reads for BatchType.
                fs.Spans = new string[] { "DocumentBatch" };

                DocumentBatchPatient documentBatchPatient = objectContext.GetObject<DocumentBatchPatient>(fs);
                if (documentBatchPatient == null)
                {
                    throw new DeveloperException("The Document Batch Patient for " + documentBatchPatientUid.ToString() + " could not be loaded.");
                }

                // A patient without a stored report cannot be rendered at all, so this throws
                // instead of returning empty output.
                if(string.IsNullOrEmpty(documentBatchPatient.PatientReportXml))
                {
                    throw new DeveloperException("The Document Batch Patient for " + documentBatchPatientUid.ToString() + " does not have an individual report stored.");
                }

                string htmlOrXml = null;

                //First try to translate the document via XSL
                if(!xml)
                {
                    var ruleMeasure = (new ListRuleMeasureFactory(objectContext).FindFirst("Name={0}", documentBatchPatient.DocumentBatch.BatchType));
                    if (ruleMeasure != null && string.IsNullOrEmpty(ruleMeasure.Cat1_XSL) == false)
                    {
                        htmlOrXml = XmlTransform.Transform(documentBatchPatient.PatientReportXml, ruleMeasure.Cat1_XSL);
                    }
                }

               if(string.IsNullOrEmpty(htmlOrXml))
                {
                    htmlOrXml = XmlTransform.RenderXmlToHtml(documentBatchPatient.PatientReportXml);
                }

                return htmlOrXml;
            }
        }

        /// <summary>
        /// Holds report settings parsed from the batch's ReportParametersXml; the constructor's
        /// MinValue dates and empty strings stand for values not supplied, which
        /// ValidateBatchParameters rejects.
        /// </summary>
        class BatchParamters
        {
            public BatchParamters()
            {
                this.ReportStart = DateTime.MinValue;
                this.ReportEnd = DateTime.MinValue;
                this.MeasureUids = "";
                this.ProviderUid = "";
                this.MeasureIds = "";
                this.BatchType = "";
            }

            public String BatchType { get; set; }
            public string MeasureIds { get; set; }
            public String MeasureUids { get; set; }
            public String ProviderUid { get; set; }
            public DateTime ReportEnd { get; set; }
            public DateTime ReportStart { get; set; }
            public cyviRix.Prm.BusinessObject.ListRuleMeasure ListRuleMeasure { get; set; }
        }

        /// <summary>
        /// Task entry point. The first context that is a DBContext is used, and parameters[0] must
        /// be a boxed Guid or the cast throws. The whole batch runs before this returns, and the
        /// return value is always null.
        /// </summary>
        public object Start(object[] parameters, IContext[] contexts)
        {
            IDBContext dbContext = null;
            foreach (IContext context in contexts)
            {
                if (context is cyviRix.Framework.Context.DBContext)
                {
                    dbContext = context as IDBContext;
                    break;
                }
            }

            if (dbContext == null)
            {
                throw new DeveloperException("The DBContext wasn't passed into the method");
            }

            Guid documentBatchUid = (Guid)parameters[0];
            this.Init(dbContext, documentBatchUid);
            this.ProcessBatch();
            return null;
        }

        public string StatusMessage
        {
            get { return System.String.Format("DocumentBatchUid: {0}. Processing: {1} out of {2}.", this.DocumentBatchUid, _totalCompleted, _totalInBatch); }
        }

        public int StatusPercentComplete 
        {
            get
            {
                // Guards the division: with zero patients, 0 * 100d / 0 gives NaN, which
                // Convert.ToInt32 rejects with an OverflowException.
                if(_totalInBatch == 0)
                {
                    return 0;
                }
                // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                // value: 3 of 8 gives 37.5, reported as 38.
                return Convert.ToInt32(_totalCompleted * 100d / _totalInBatch);
            }
        }

        /// <summary>
        /// Reads the settings from the first patient's batch; every patient in the list shares that
        /// batch through the DocumentBatchUid filter. The batch type comes from the stored batch,
        /// not from the batchType argument. An empty list returns the defaults without validation,
        /// and the caller's loop then runs no iterations.
        /// </summary>
        private BatchParamters GetBatchParameters(ObjectContext objectContext, Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.DocumentBatchPatient> batchPatientList, string batchType)
        {
            BatchParamters batchBarameters = new BatchParamters();

            if (batchPatientList.Count <= 0)
                return batchBarameters;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(batchPatientList[0].DocumentBatch.ReportParametersXml);
            batchBarameters.BatchType = batchPatientList[0].DocumentBatch.BatchType;
            // Missing dates fall back to DateTime.MinValue and missing ids to empty strings, so
            // the validation below can detect them.
            batchBarameters.ReportStart = DocumentBatchAggregate.GetXmlValue<DateTime>(doc, "/parameters/StartDate", DateTime.MinValue);
            batchBarameters.ReportEnd = DocumentBatchAggregate.GetXmlValue<DateTime>(doc, "/parameters/EndDate", DateTime.MinValue);
            batchBarameters.MeasureUids = DocumentBatchAggregate.GetXmlValue<string>(doc, "/parameters/MeasureUid", "");
            batchBarameters.ProviderUid = DocumentBatchAggregate.GetXmlValue<string>(doc, "/parameters/ProviderUid", "");

            //determine the measure id's from the measure uids
            if (string.IsNullOrEmpty(batchBarameters.MeasureUids) == false)
            {
                // Measure ids are only resolved when measure uids were given; otherwise MeasureIds
                // stays empty and validation throws.
                batchBarameters.MeasureIds = DocumentBatchAggregate.GetMeasureIDs(objectContext, batchBarameters.MeasureUids, batchBarameters.BatchType);

            }

            batchBarameters.ListRuleMeasure = this.GetListRuleMeasure(objectContext, batchBarameters.BatchType);
            ValidateBatchParameters(objectContext, batchBarameters);
            return batchBarameters;
        }

        private cyviRix.Prm.BusinessObject.ListRuleMeasure GetListRuleMeasure(ObjectContext objectContext, string name)
        {
            return (new ListRuleMeasureFactory(objectContext).FindFirst("Name = {0}", name));
        }

        /// <summary>
        /// Checks run in a fixed order and throw on the first failure: the measure record, both
        /// dates, the measure ids, then the provider.
        /// </summary>
        private void ValidateBatchParameters(ObjectContext objectContext, BatchParamters batchBarameters)
        {
            if (batchBarameters.ListRuleMeasure == null)
            {
                throw new cyviRix.Framework.Exceptions.DeveloperException("Null or Invalid ListRuleMeasure record. BatchType = " + batchBarameters.BatchType);
            }

            if (batchBarameters.ReportStart == DateTime.MinValue || batchBarameters.ReportEnd == DateTime.MinValue)
                throw new cyviRix.Framework.Exceptions.DeveloperException("Invalid report date range in ReportParametersXml. DocumentBatchUid = " + DocumentBatchUid.ToString());

            if (string.IsNullOrEmpty(batchBarameters.MeasureIds))
                throw new cyviRix.Framework.Exceptions.DeveloperException("Invalid measures in ReportParametersXml. DocumentBatchUid = " + DocumentBatchUid.ToString());

            if (string.IsNullOrEmpty(batchBarameters.ProviderUid))
                throw new cyviRix.Framework.Exceptions.DeveloperException("Invalid provider in ReportParametersXml. DocumentBatchUid = " + DocumentBatchUid.ToString());
        }

        /// <summary>
        /// Each patient is generated independently: one failure is caught and recorded and does not
        /// stop the rest.
        /// </summary>
        private void GenerateCat1DocumentForBatchPatients(string batchtype)
        {
            using (ObjectContext objectContext = DBContext.GetObjectContext("GenerateCat1DocumentForBatchPatients"))
            {
                var batchPatientList = this.LoadDocumentBatchPatientList(objectContext);
                var batchParameters = this.GetBatchParameters(objectContext, batchPatientList, batchtype);

                // Counters are reset here so the status reflects this run only.
                _totalCompleted = 0;
                _totalInBatch = (batchPatientList == null ? 0 : batchPatientList.Count);

                foreach (cyviRix.Prm.BusinessObject.DocumentBatchPatient batchPatient in batchPatientList)
                {
                    // Cancel is checked before each patient, so a cancel takes effect once the
                    // patient in progress finishes, and patients already processed keep their
                    // results.
                    if (this.Cancel)
                    {
                        logger.Warn("Batch canceled by user. DocumentBatchUid=" + DocumentBatchUid.ToString());
                        break;
                    }

                    // Counted before the attempt, so a patient that fails still counts as
                    // completed in the status.
                    _totalCompleted++;
                    try
                    {
                        Cat1DocumentCreatorUsingDocumentBatch cat1DocumentGenerator = new Cat1DocumentCreatorUsingDocumentBatch();
                        cat1DocumentGenerator.GenerateCat1Document(
                            DBContext,
                            batchPatient.DocumentBatchPatientUid,
                            batchParameters.ReportStart,
                            batchParameters.ReportEnd,
                            batchParameters.ListRuleMeasure.RuleMeasureUid,
                            "CCD"
                            );
                    }
                    catch(Exception exc)
                    {
                        // The error is written through a fresh object context and saved at once,
                        // separate from the loop's context.
                        using (ObjectContext errObjectContext = DBContext.GetObjectContext("GenerateCat1DocumentForBatchPatients.ErrorHandler"))
                        {
                            DocumentBatchPatient errBatchPatient = new DocumentBatchPatientFactory(errObjectContext).FindObject(batchPatient.DocumentBatchPatientUid);
                            errBatchPatient.Error = ErrorMessage.FullErrorMessage(exc);
                            errObjectContext.SaveChanges();
                        }
                    }
                }
            }
        }

        private Neo.Core.IEntityObjectList<cyviRix.Prm.BusinessObject.DocumentBatchPatient> LoadDocumentBatchPatientList(ObjectContext objectContext)
        {
            // Selects this batch's patients that have no stored report or that have a recorded
            // error, so a rerun picks up only unfinished or failed patients.
            var batchPatientList = (new DocumentBatchPatientFactory(objectContext).Find("DocumentBatchUid = {0} and (PatientReportXml = {1} or Error != {1})", DocumentBatchUid, null));
            _totalInBatch = batchPatientList.Count;
            return batchPatientList;
        }
    }
}
