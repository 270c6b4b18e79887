/*
 * Generates, stores and renders aggregate quality-report documents for document batches. On the
 * generation path, Start calls Init for each batch uid and then GenerateAggregateExistingAsync,
 * which runs GenerateDocumentBatchAggregate. That method checks the report parameters, fills in
 * default names, builds a generator from the type name in the ListRuleMeasure row whose Name
 * equals the batch type, and then saves three XML stages in turn. Between stages it checks the
 * inherited Cancel flag. On the read path, HandleHyperlinkClicked and GetAggregateHmtl apply that
 * same row's stylesheets to XML already stored on the batch, and they return or render the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Windows.Forms;

using Framework.Activation;

using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Service;
using cyviRix.Framework.Xml;
using cyviRix.Framework.Exceptions;
using cyviRix.Prm.BusinessObject;


using Microsoft.Owin;

using Neo;
using Neo.Core;
using Neo.Core.Util;
using Neo.Framework;
using Neo.Database;

namespace cyviRix.PQRS.ServerUtil
{
    /// <summary>
    /// Runs as a service task through Start and also serves hyperlink and HTML requests. All
    /// stylesheets and the generator type come from the ListRuleMeasure row that matches the batch
    /// type.
    /// </summary>
    public class DocumentBatchAggregate : DocumentBatchService, IServiceTask
    {
        #region Class Members and Properties

        /// <summary>
        /// Each Start call replaces this list with the uids passed in, whether one Guid or an
        /// array.
        /// </summary>
        protected List<Guid> documentBatchUids;

        #endregion

        #region Public Interface Methods

        /// <summary>
        /// Returns a two-slot array. Slot 0 holds true and slot 1 holds the HTML to show. The page
        /// depends on the suffix of linkContents, and the batch comes from the DocumentBatchUid
        /// query value.
        /// </summary>
        public object[] HandleHyperlinkClicked(IDBContext dbContext, string linkContents, string queryString)
        {
            object[] retVal = new object[2];

            string guidString = HttpUtility.ParseQueryString(queryString)["DocumentBatchUid"];

            // When the value starts or ends with a single quote, every single quote in it is
            // removed. A quoted uid then reaches the Guid constructor bare, and that constructor
            // throws on any text it cannot parse.
            if (guidString.StartsWith("'") || guidString.EndsWith("'"))
            {
                guidString = guidString.Replace("'", "");
            }

            // Init receives the parsed uid, and the lookup below reads it back through the
            // inherited DocumentBatchUid property.
            Init(dbContext, new Guid(guidString));

            using (ObjectContext oc = dbContext.GetObjectContext("DocumentBatchServerUtil.HandleHyperlinkClicked", true))
            {
                DocumentBatch documentBatch = new DocumentBatchFactory(oc).FindFirst("DocumentBatchUid={0}", DocumentBatchUid);
                // A missing batch stops the request with a DeveloperException that names the uid,
                // before any HTML is built.
                if (documentBatch == null)
                    throw new DeveloperException("The Document Batch for " + DocumentBatchUid.ToString() + " could not be loaded.");

                // Links are matched only by how linkContents ends. Any suffix other than
                // GoToSummary or prmLinkTotals gets the placeholder page.
                if (linkContents.EndsWith("GoToSummary"))
                {
                    retVal[0] = true;
                    retVal[1] = RenderSummaryHtml(oc, documentBatch.SummaryReportXml, documentBatch.BatchType);
                }
                else if(linkContents.EndsWith("prmLinkTotals"))
                {
                    // This branch replaces the whole array with the one returned, which sets both
                    // slots the same way.
                    retVal = this.HandleHyperLinkPrmLinkTotals(oc, documentBatch, linkContents, queryString, documentBatch.BatchType);  
                }
                else
                {
                    retVal[0] = true;
                    // The placeholder page links back with the GoToSummary suffix and the same
                    // batch uid, so the next click lands in the summary branch.
                    retVal[1] = "<html>Measure details go here<br><a href=\"Parse.htm/GoToSummary?DocumentBatchUid=" +
                        documentBatch.DocumentBatchUid.ToString() + "\">Back to summary</a></html>";
                }
            }

            return retVal;
        }

        #region prmLinkTotals Links
        // handles prmLinkTotals links by rendering the patient detail for the selected totals
        protected object[] HandleHyperLinkPrmLinkTotals(ObjectContext oc, DocumentBatch batch, string linkContents, string queryString, string batchType)
        {
            // Works in three steps: build a patient detail document from the query string,
            // transform it into detail XML, then render that XML as HTML. Exceptions are not
            // caught here, so they reach the caller after the finally block disposes the helper.
            object[] retVal = new object[2];
            PQRSAggregateMisc agg = null;
            try
            {
                agg = new PQRSAggregateMisc();
                string detailDocument = agg.GenerateAggregateSummaryPatientDetailDocument(queryString);

                // transform but with the stylesheet for Totals
                string transformedDetailXml = GeneratePQRSSummaryPatientDetailReportXml(oc, detailDocument, batchType);

                // now render HTML
                string transformedDetailHtml = RenderSummaryPatientDetail(oc, transformedDetailXml, batchType);

                retVal[0] = true;
                retVal[1] = transformedDetailHtml;

            }
            finally
            {
                // Disposes the helper whether or not a step threw. The null check covers a
                // constructor that failed before assignment.
                if (agg != null)
                {
                    agg.Dispose();
                    agg = null;
                }
            }

            return retVal;


        }

        /// <summary>
        /// Pairs with RenderSummaryPatientDetail. This method applies Cat3_PatientDetail_XSLT to
        /// produce detail XML, and that one applies Cat3_PatientDetail_XSL to turn the XML into
        /// HTML.
        /// </summary>
        protected string GeneratePQRSSummaryPatientDetailReportXml(ObjectContext oc, string intermediateXml, string batchType)
        {
            ListRuleMeasure listRuleMeasure = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", batchType);
            return XmlTransform.Transform(intermediateXml, listRuleMeasure.Cat3_PatientDetail_XSLT);
        }


        #endregion

        // Look up in the database
        public string GetAggregateHmtl(IDBContext dbContext,IOwinContext context, Guid documentBatchUid, bool xml)
        {
            // Only reads stored results. Nothing is generated here, so a batch that has not been
            // aggregated yields nothing to show.
            using (ObjectContext oc = dbContext.GetObjectContext("GetAggregateHmtlAsync", true))
            {
                DocumentBatch docBatch = oc.GetObjectFromTable<DocumentBatch>(documentBatchUid);

                if (docBatch == null)
                    throw new DeveloperException("The Document Batch for " + documentBatchUid.ToString() + " could not be loaded.");

                // Returns null instead of a page while SummaryReportXml is empty, as it is for a
                // batch whose aggregation has not filled it yet.
                if (String.IsNullOrEmpty(docBatch.SummaryReportXml))
                    return null;


                // Only the non-xml branch below uses this row. The xml branch looks up the row
                // again inside GenerateSummaryReportExportXml.
                ListRuleMeasure lrm = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", docBatch.BatchType);

                // The content type is set only when an OWIN context is passed. Callers without one
                // just receive the string.
                if (context != null)
                    context.Response.ContentType = "text/html";

                // When xml is true, the final export XML is shown as HTML; with no final XSLT
                // configured, that is the summary unchanged. Otherwise the summary is rendered
                // through the Cat3_XSL stylesheet.
                if (xml)
                    return XmlTransform.RenderXmlToHtml(GenerateSummaryReportExportXml(oc, docBatch.SummaryReportXml, docBatch.BatchType));
                else
                    return XmlTransform.Transform(docBatch.SummaryReportXml, lrm.Cat3_XSL);
            }
        }
        #endregion

        #region Protected Utility Methods

        protected void GenerateAggregateExistingAsync(IDBContext dbContext, Guid documentBatchUid)
        {
            // Start calls Init with the same uid just before this method. The lookup here goes
            // through the inherited DBContext and DocumentBatchUid.
            using (ObjectContext oc = DBContext.GetObjectContext("GenerateAggregateAsync", true))
            {
                DocumentBatch docBatch = oc.GetObjectFromTable<DocumentBatch>(DocumentBatchUid);

                // A batch is generated only if it exists, has no summary and no recorded error.
                // Once an error is stored, later runs skip the batch until Aggregate_Error is
                // cleared.
                if (docBatch != null && String.IsNullOrEmpty(docBatch.SummaryReportXml) && String.IsNullOrEmpty(docBatch.Aggregate_Error))
                {
                    try
                    {
                        // A failure anywhere in the pipeline lands in the catch below. Stages that
                        // already saved keep their stored output.
                        GenerateDocumentBatchAggregate(docBatch);
                    }
                    catch(Exception e)
                    {
                        // Clears the aggregate rule number, the start time and the patient
                        // counters, and the individual start time. It then stores the full
                        // exception text with its stack. The exception is not rethrown, so Start
                        // moves on to its next uid, and the guard above skips this batch on later
                        // runs.
                        docBatch.Aggregate_RuleNumber = null;
                        docBatch.Aggregate_StartDateTimeNull = null;
                        docBatch.Aggregate_PatientNumberNull = null;
                        docBatch.Aggregate_TotalPatientNumberNull = null;
                        docBatch.Aggregate_Error = ErrorMessage.FullExceptionAndStack(e);
                        docBatch.Individual_StartDateTimeNull = null;
                        oc.ExtendedProperties.Add("ForceUpdate", true);
                        oc.SaveChanges(true, 30);
                    }
                }
            }

        }

        /// <summary>
        /// Returns true with the integer value only when the QualityReportQueryTimeout row exists
        /// and IntegerValueNull is set. For example, a missing row or a row without an integer
        /// gives false with result left at -1.
        /// </summary>
        public static bool GetQueryTimeout(IDBContext dbContext, out int result)
        {
            result = -1;
            using (ObjectContext oc = dbContext.GetObjectContext("PQRSServerUtil.GetQueryTimeout", true))
            {
                ListProductParameter lpp = new ListProductParameterFactory(oc).FindFirst("ParameterName = 'QualityReportQueryTimeout'");
                if (lpp != null)
                {
                    if (lpp.IntegerValueNull != null)
                    {
                        result = lpp.IntegerValue;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the full aggregation for one batch and saves after each step. Work already done
        /// stays stored if a later step throws or Cancel becomes set.
        /// </summary>
        protected void GenerateDocumentBatchAggregate(DocumentBatch db)
        {
            XmlDocument paramsXmlDoc = new XmlDocument();
            // ReportParametersXml must be well-formed XML. LoadXml throws otherwise, and the
            // caller records that as Aggregate_Error.
            paramsXmlDoc.LoadXml(db.ReportParametersXml);

            // the reporting period must hold valid dates
            foreach (string datePath in new[] { "/parameters/StartDate", "/parameters/EndDate" })
            {
                // The date is parsed only as a check. A missing or empty date is allowed, but text
                // that DateTime.Parse cannot read throws and ends the run before anything is
                // saved.
                string dateString = GetXmlValue<string>(paramsXmlDoc, datePath, "");
                if (!string.IsNullOrEmpty(dateString))
                    DateTime.Parse(dateString);
            }

            string measureUids = GetXmlValue<string>(paramsXmlDoc, "/parameters/MeasureUid", "");
            GetMeasureIDs(db.Context, measureUids, db.BatchType);
            string provider = GetXmlValue<string>(paramsXmlDoc, "/parameters/Provider", "");

            // The description and the two export file names are filled only when empty, so values
            // already on the batch are kept. Measure names are looked up only when the description
            // needs them.
            if (String.IsNullOrEmpty(db.Description))
                db.Description = db.DefaultDescription(provider, GetMeasureNames(db.Context, measureUids, db.BatchType));

            if (String.IsNullOrEmpty(db.SummaryReportExportFilename))
                db.SummaryReportExportFilename = db.DefaultSummaryReportExportFilename(provider);

            if (String.IsNullOrEmpty(db.PatientReportBatchExportFilename))
                db.PatientReportBatchExportFilename = db.DefaultPatientReportBatchExportFilename(provider);

            // The defaults are saved before the generator lookup, so they persist even if that
            // lookup throws below.
            db.Context.SaveChanges(true, 30);

            ListRuleMeasure lrm = new ListRuleMeasureFactory(db.Context).FindFirst("Name = {0}", db.BatchType);

            // Without a row or a generator type name there is nothing to run. The exception lands
            // in the caller's catch and becomes Aggregate_Error.
            if (lrm == null || String.IsNullOrEmpty(lrm.Cat3_GeneratorAQN))
                throw new Exception("No aggregate report GeneratorAQN found in ListRuleMeasure for batch of type '" + db.BatchType + "'");

            string intermediateXml = null;
            string summaryReportXml = null;

            // Cancel is checked before each of the three stages, so a cancel stops the run between
            // saves and leaves earlier stages stored.
            if (!Cancel)
            {
                // The generator type comes from the string in Cat3_GeneratorAQN. The using block
                // disposes the generator once its document has been produced.
                using (IAggregateReportGenerator generator = (IAggregateReportGenerator)TypeResolver.CreateInstance(lrm.Cat3_GeneratorAQN))
                {
                    if (generator == null)
                        throw new Exception("Unable to create aggregate report generator with GeneratorAQN = '" + lrm.Cat3_GeneratorAQN + "' for batch of type '" + db.BatchType + "'");

                    intermediateXml = generator.GenerateDocument(db.DocumentBatchUid);
                    db.SummaryReportIntermediateXml = intermediateXml;
                    // A successful generator run clears any earlier error in the same save as the
                    // intermediate XML.
                    db.Aggregate_Error = null;
                    db.Context.SaveChanges(true, 30);
                }
            }

            if (!Cancel)
            {
                // Stage two applies the row's Cat3_XSLT to the intermediate XML.
                summaryReportXml = GenerateSummaryReportXml(db.Context, intermediateXml, db.BatchType);
                db.SummaryReportXml = summaryReportXml;
                db.Context.SaveChanges(true, 30);
            }

            if (!Cancel)
            {
                // Stage three stores the export XML. It equals the summary unchanged when no
                // Cat3_Final_XSLT is configured.
                db.SummaryReportExportXml = GenerateSummaryReportExportXml(db.Context, summaryReportXml, db.BatchType);
                db.Context.SaveChanges(true, 30);
            }
        }
        
        /// <summary>
        /// This is the same pipeline as GenerateDocumentBatchAggregate, run on a worker thread.
        /// An empty string means success. A batch uid that is not found
        /// also returns an empty string and does nothing.
        /// </summary>
        public async Task<string> GenerateDocumentBatchAggregateAsync(IDBContext dbContext, Guid dbUid)
        {

            try
            {
                // await rethrows the exception from inside the task rather than wrapping it, so
                // any exception is caught below and its message returned.
                await Task.Run(() =>
                {
                    // The whole body runs on a thread-pool thread with its own object context,
                    // which is disposed when the lambda ends.
                    using (ObjectContext oc = dbContext.GetObjectContext("GenerateAggregateAsync", true))
                    {
                        DocumentBatch db = oc.GetObjectFromTable<DocumentBatch>(dbUid);

                        if (db != null)
                        {
                            // measureNames stays empty unless the description has to be built, so
                            // the names procedure runs only then.
                            string measureUids = "", measureNames = "";

                            XmlDocument paramsXmlDoc = new XmlDocument();
                            paramsXmlDoc.LoadXml(db.ReportParametersXml);
                            string startDateString = GetXmlValue<string>(paramsXmlDoc, "/parameters/StartDate", "");
                            // As in the synchronous method, the dates are parsed only so that
                            // unreadable text throws. That error text becomes the returned string.
                            if (!string.IsNullOrEmpty(startDateString))
                            {
                                DateTime.Parse(startDateString);
                            }
                            string endDateString = GetXmlValue<string>(paramsXmlDoc, "/parameters/EndDate", "");
                            if (!string.IsNullOrEmpty(endDateString))
                            {
                                DateTime.Parse(endDateString);
                            }
                            measureUids = GetXmlValue<string>(paramsXmlDoc, "/parameters/MeasureUid", "");
                            GetMeasureIDs(db.Context, measureUids, db.BatchType);
                            string provider = GetXmlValue<string>(paramsXmlDoc, "/parameters/Provider", "");


                            if (String.IsNullOrEmpty(db.Description))
                            {
                                measureNames = GetMeasureNames(db.Context, measureUids, db.BatchType);
                                db.Description = db.DefaultDescription(provider, measureNames);

                            }
                            if (String.IsNullOrEmpty(db.SummaryReportExportFilename))
                            {
                                db.SummaryReportExportFilename = db.DefaultSummaryReportExportFilename(provider);
                            }

                            if (String.IsNullOrEmpty(db.PatientReportBatchExportFilename))
                            {
                                db.PatientReportBatchExportFilename = db.DefaultPatientReportBatchExportFilename(provider);
                            }

                            db.Context.SaveChanges(true, 30);

                            ListRuleMeasure lrm = new ListRuleMeasureFactory(db.Context).FindFirst("Name = {0}", db.BatchType);

                            // Unlike the Start path, a failure here is not written to
                            // Aggregate_Error. Only its message goes back to the caller.
                            if (lrm == null || String.IsNullOrEmpty(lrm.Cat3_GeneratorAQN))
                                throw new Exception("No aggregate report GeneratorAQN found in ListRuleMeasure for batch of type '" + db.BatchType + "'");


                            string intermediateXml = null;
                            string summaryReportXml = null;

                            // The same three stages with a save after each follow. Cancel is
                            // checked before every stage.
                            if (!Cancel)
                            {
                                using (IAggregateReportGenerator generator = (IAggregateReportGenerator)TypeResolver.CreateInstance(lrm.Cat3_GeneratorAQN))
                                {
                                    if (generator == null)
                                        throw new Exception("Unable to create aggregate report generator with GeneratorAQN = '" + lrm.Cat3_GeneratorAQN + "' for batch of type '" + db.BatchType + "'");

                                    intermediateXml = generator.GenerateDocument(db.DocumentBatchUid);

                                    db.SummaryReportIntermediateXml = intermediateXml;
                                    db.Aggregate_Error = null;
                                    db.Context.SaveChanges(true, 30);
                                }
                            }

                            if (!Cancel)
                            {
                                //convert XML to HTML for summary report. First we have to purify the intermediate xml, since these may be compositedocuments.
                                summaryReportXml = GenerateSummaryReportXml(db.Context, intermediateXml, db.BatchType);
                                db.SummaryReportXml = summaryReportXml;
                                db.Context.SaveChanges(true, 30);
                            }

                            if (!Cancel)
                            {
                                db.SummaryReportExportXml = GenerateSummaryReportExportXml(db.Context, summaryReportXml, db.BatchType);
                                db.Context.SaveChanges(true, 30);
                            }
                        }
                    }

                });
                // An empty string tells the caller that the task ended without an exception.
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }


        /// <summary>
        /// Returns the scalar from PQRSGetBatchStatus when that scalar is a string. Otherwise, for
        /// example with a null or database-null result, it returns an empty string.
        /// </summary>
        protected string GetBatchDetails(Guid documentBatchUid)
        {
            using (ObjectContext oc = DBContext.GetObjectContext("DocumentBatchServerUtil.GetBatchDetails", true))
            {
                string BatchStatusString = "";
                string SqlGetBatchStatus = "[PQRSGetBatchStatus]";

                DbObjectContextCommand cmd1 = new DbObjectContextCommand(SqlGetBatchStatus);
                cmd1.AddParameter("@DocumentBatchUid", documentBatchUid);
                object obj = oc.ExecuteScalar(cmd1);
                if (obj is String) BatchStatusString = obj.ToString();
                return BatchStatusString;
            }
        }



     
        /// <summary>
        /// Stage two of generation turns the generator's intermediate XML into summary XML with the
        /// row's Cat3_XSLT.
        /// </summary>
        protected string GenerateSummaryReportXml(ObjectContext oc, string intermediateXml, string batchType)
        {
            ListRuleMeasure listRuleMeasure = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", batchType);
            return XmlTransform.Transform(intermediateXml, listRuleMeasure.Cat3_XSLT);
        }
        /// <summary>
        /// Falls back to the input XML when no row matches or Cat3_Final_XSLT is blank or
        /// whitespace. With a blank stylesheet the export XML therefore equals the summary XML.
        /// </summary>
        protected string GenerateSummaryReportExportXml(ObjectContext oc, string summaryReportXml, string batchType)
        {
            ListRuleMeasure listRuleMeasure = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", batchType);
            if (listRuleMeasure == null || String.IsNullOrWhiteSpace(listRuleMeasure.Cat3_Final_XSLT))
                return summaryReportXml;
            else
                return XmlTransform.Transform(summaryReportXml, listRuleMeasure.Cat3_Final_XSLT);
        }

        /// <summary>
        /// Renders stored summary XML as HTML with Cat3_XSL, the same stylesheet GetAggregateHmtl
        /// uses in its non-xml branch.
        /// </summary>
        protected string RenderSummaryHtml(ObjectContext oc, string reportXml, string batchType)
        {
            ListRuleMeasure listRuleMeasure = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", batchType);
            return XmlTransform.Transform(reportXml, listRuleMeasure.Cat3_XSL);
        }

        protected string RenderSummaryPatientDetail(ObjectContext oc, string reportXml, string batchType)
        {
            ListRuleMeasure listRuleMeasure = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", batchType);
            return XmlTransform.Transform(reportXml, listRuleMeasure.Cat3_PatientDetail_XSL);
        }

        /// <summary>
        /// Picks the stored procedure by batch type and returns its scalar, or an empty string when
        /// that scalar is not a string. The switch on strings is case-sensitive, so "PQRS" maps to
        /// PQRSGetMeasureIDs, while "pqrs", null or any other value falls to CQMGetMeasureIDs.
        /// </summary>
        public static string GetMeasureIDs(ObjectContext oc, string measureUids, string batchType)
        {
            string SqlGetMeasureIDs = "";
            switch (batchType)
            {
                case "PQRS":
                    SqlGetMeasureIDs = "PQRSGetMeasureIDs";
                    break;
                case "HEDIS":
                    SqlGetMeasureIDs = "HEDISGetMeasureIDs";
                    break;
                default:
                    SqlGetMeasureIDs = "CQMGetMeasureIDs";
                    break;
            }
            string MeasureIDString = "";
            DbObjectContextCommand cmd1 = new DbObjectContextCommand(SqlGetMeasureIDs);
            cmd1.AddParameter("@MeasureUid", measureUids);
            object obj = oc.ExecuteScalar(cmd1);
            if (obj is String) MeasureIDString = obj.ToString();
            return MeasureIDString;
        }

        /// <summary>
        /// Follows the same mapping as GetMeasureIDs. "HEDIS" calls HEDISGetMeasureNames, and every
        /// unlisted type uses CQMGetMeasureNames.
        /// </summary>
        public string GetMeasureNames(ObjectContext oc, string measureUids, string batchType)
        {
            string SqlGetMeasureNames = "";
            switch (batchType)
            {
                case "PQRS":
                    SqlGetMeasureNames = "PQRSGetMeasureNames";
                    break;
                case "HEDIS":
                    SqlGetMeasureNames = "HEDISGetMeasureNames";
                    break;
                default:
                    SqlGetMeasureNames = "CQMGetMeasureNames";
                    break;
            }
            string MeasureString = "";
            DbObjectContextCommand cmd1 = new DbObjectContextCommand(SqlGetMeasureNames);
            cmd1.AddParameter("@MeasureUid", measureUids);
            object obj = oc.ExecuteScalar(cmd1);
            if (obj is String) MeasureString = obj.ToString();
            return MeasureString;
        }

        /// <summary>
        /// Returns Cat3_FieldMapping from the ListRuleMeasure row whose Name equals documentType.
        /// </summary>
        public static string GetAggregateFieldMapping(ObjectContext oc, string documentType)
        {
            ListRuleMeasure lrm = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", documentType);
            return lrm.Cat3_FieldMapping;
        }
        #endregion

        #region XML Value Helpers
        /// <summary>
        /// Returns defaultValue when the XPath selects no node or the node's text is empty.
        /// Otherwise it converts the first matching node's text to T. For example,
        /// GetXmlValue&lt;string&gt;(doc, "/parameters/Provider", "") returns "" when the Provider
        /// element is absent or empty.
        /// </summary>
        public static T GetXmlValue<T>(XmlDocument doc, string xPath, T defaultValue)
        {
            T val = defaultValue;
            XmlNode node = doc.SelectSingleNode(xPath);
            if (node != null)
            {
                if (!string.IsNullOrEmpty(node.InnerText))
                {
                    // The converted object is cast to T, so a conversion result of another type
                    // throws here.
                    val = (T)(ObjectHelper.ConvertType(node.InnerText, typeof (T)));

                }
            }

            return val;
        }
        #endregion

        #region Service Task method
        /// <summary>
        /// Takes the first IDBContext among the contexts and exactly one parameter. The parameter
        /// is either a single Guid or a Guid array, and each uid in it is processed in turn.
        /// </summary>
        public object Start(object[] parameters, IContext[] contexts)
        {
            IDBContext dbContext = null;
            foreach (IContext context in contexts)
            {
                dbContext = context as IDBContext;
                if (dbContext != null)
                    break;
            }

            if (dbContext == null || parameters.Length != 1)
                throw new DeveloperException("Invalid parameters passed to DocumentBatchServerUtil.Start");

            this.documentBatchUids = new List<Guid>();
            // Any parameter that is neither a Guid array nor a boxed Guid throws
            // InvalidCastException at the Guid cast.
            if (parameters[0] is Guid[])
                this.documentBatchUids.AddRange((Guid[])parameters[0]);
            else
                this.documentBatchUids.Add((Guid)parameters[0]);

            // Loop through each document batch uid and process it
            foreach (Guid documentBatchUid in this.documentBatchUids)
            {
                // A batch is processed only when FindRunningService returns Guid.Empty for it.
                // Other uids are passed over without work.
                if (FindRunningService(dbContext, documentBatchUid) == Guid.Empty)
                {

                    Init(dbContext, documentBatchUid);

                    // The call runs synchronously, so each batch finishes, or records its error,
                    // before the next uid starts.
                    this.GenerateAggregateExistingAsync(dbContext, documentBatchUid);

                }
            }

            //Mark task as complete.
            ServiceTaskManager.Complete(this);

            // The service task result is always null. The outcome is stored on each batch instead.
            return null;
        }

        public string StatusMessage
        {
            // Always empty. Progress for this task is not reported through this property.
            get { return string.Empty; }
        }

        public int StatusPercentComplete
        {
            // Always 0, whatever the task has done.
            get { return 0; }
        }
        #endregion

    }
}
