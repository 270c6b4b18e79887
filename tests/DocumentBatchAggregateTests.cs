/*
 * Tests of DocumentBatchAggregate that insert batches, patients and measures straight into the
 * database through Rows. They then either run the task as the host does, with Rows.Start and
 * Rows.Wait, or call its methods directly. Finally they check the DocumentBatch columns and the
 * HTML that comes back. ReportedBatch gives most tests two measures and three patients, one of
 * whom has only an error, so each expected measure total is two.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using cyviRix.Framework.Exceptions;
using cyviRix.PQRS.ServerUtil;
using Microsoft.Owin;
using Xunit;

namespace Tests
{
    public class DocumentBatchAggregateTests
    {
        /// <summary>A PQRS batch of two measures and three patients, two of them with individual reports.</summary>
        static Guid ReportedBatch()
        {
            // Both measure rows are inserted first, so that their new Uids can be joined into the
            // MeasureUid list of the parameters XML.
            Guid batch = Rows.Batch("PQRS", Rows.Parameters("Dr Lee", Rows.Insert("Measure", "PQRS", "M1", "One"), Rows.Insert("Measure", "PQRS", "M2", "Two")));
            Rows.BatchPatient(batch, Rows.Patient("Ann", "Smith"), "<report/>", null);
            Rows.BatchPatient(batch, Rows.Patient("Bob", "Jones"), "<report/>", null);
            // This patient has an error and no report, so the tests expect it to be left out of
            // the totals, the patient lists and the intermediate XML.
            Rows.BatchPatient(batch, Rows.Patient("Cid", "Failed"), null, "failed");
            return batch;
        }

        static string Measures(Guid batch, string column, string element, string total)
        {
            // A NULL column comes back as a null string, and XElement.Parse would then throw.
            XElement document = XElement.Parse((string)Rows.Column("DocumentBatch", column, batch));
            // Summary elements are named Measure with an ID attribute, and export elements are
            // named measure with id. For example, two Measure elements with Total 2 give "M1=2
            // M2=2".
            return string.Join(" ", document.Elements(element).Select(measure => (string)measure.Attribute(element == "Measure" ? "ID" : "id") + "=" + (string)measure.Attribute(total)));
        }

        [Fact]
        public void AggregateTaskFillsTheEmptyDefaultsAndTheSummaryOfEachBatch()
        {
            // Two batches hold the same data. The second gets its own Description, so the test can
            // see that a value already set is kept while empty ones are filled.
            Guid first = ReportedBatch(), second = ReportedBatch();
            Rows.Sql("UPDATE DocumentBatch SET Description = 'mine' WHERE DocumentBatchUid = @0", second);
            // Both Uids go in one array, which Rows.Start passes as the task's single parameter,
            // so one run covers both batches.
            RunAggregate(new[] { first, second });

            // The default description is built from the batch type, the provider and the measure
            // names joined by commas.
            Assert.Equal("PQRS report for Dr Lee: One,Two", Rows.Column("DocumentBatch", "Description", first));
            Assert.Equal("mine", Rows.Column("DocumentBatch", "Description", second));
            // The export filenames are filled even for the batch whose description was already
            // set.
            Assert.Equal("PQRS_Summary_Dr Lee.xml", Rows.Column("DocumentBatch", "SummaryReportExportFilename", second));
            Assert.Equal("PQRS_Patients_Dr Lee.zip", Rows.Column("DocumentBatch", "PatientReportBatchExportFilename", second));
            foreach (Guid batch in new[] { first, second })
            {
                Assert.Equal("M1=2 M2=2", Measures(batch, "SummaryReportXml", "Measure", "Total"));
                Assert.Equal("M1=2 M2=2", Measures(batch, "SummaryReportExportXml", "measure", "reportedPatients"));
                Assert.DoesNotContain("Failed", (string)Rows.Column("DocumentBatch", "SummaryReportIntermediateXml", batch));
            }
        }

        static void RunAggregate(object parameter)
        {
            DocumentBatchAggregate task = new DocumentBatchAggregate();
            Rows.Start(task, parameter);
            Rows.Wait(task);
        }

        [Fact]
        public void ABatchTypeWithoutGeneratorGetsItsErrorAndTheNextRunLeavesTheBatchAlone()
        {
            Guid batch = Rows.Batch("NOGENERATOR", Rows.Parameters("Dr Lee"));
            RunAggregate(batch);
            string error = (string)Rows.Column("DocumentBatch", "Aggregate_Error", batch);
            // The failure is stored on the batch in Aggregate_Error instead of being thrown.
            Assert.StartsWith("No aggregate report GeneratorAQN found in ListRuleMeasure for batch of type 'NOGENERATOR'", error);

            // Even once the type has a generator, the next run leaves the batch alone: the stored
            // error stays the same and no summary is written.
            Rows.Sql("UPDATE DocumentBatch SET BatchType = 'PQRS' WHERE DocumentBatchUid = @0", batch);
            RunAggregate(batch);
            Assert.Equal(error, Rows.Column("DocumentBatch", "Aggregate_Error", batch));
            Assert.Null(Rows.Column("DocumentBatch", "SummaryReportXml", batch));
        }

        [Fact]
        public async Task GenerateDocumentBatchAggregateAsyncMakesTheSummaryAndAnswersEmptyOrTheError()
        {
            Guid batch = ReportedBatch();

            // On success the method answers an empty string, and on failure it answers the error
            // text.
            Assert.Equal("", await new DocumentBatchAggregate().GenerateDocumentBatchAggregateAsync(Rows.DBContext, batch));
            Assert.Equal("M1=2 M2=2", Measures(batch, "SummaryReportXml", "Measure", "Total"));
            Assert.StartsWith("No aggregate report GeneratorAQN found", await new DocumentBatchAggregate().GenerateDocumentBatchAggregateAsync(Rows.DBContext, Rows.Batch("NOGENERATOR", Rows.Parameters("Dr Lee"))));
        }

        [Fact]
        public void GetAggregateHmtlRendersTheSummaryOrItsExport()
        {
            Guid batch = Rows.Batch("CQM", null);
            // A known batch with no summary gives null, while an unknown batch Uid throws.
            Assert.Null(new DocumentBatchAggregate().GetAggregateHmtl(Rows.DBContext, null, batch, false));
            Assert.Throws<DeveloperException>(() => new DocumentBatchAggregate().GetAggregateHmtl(Rows.DBContext, null, Guid.NewGuid(), false));

            // A hand-made summary with one total of 7 lets the link and the export value be
            // checked without running the task.
            Rows.Sql("UPDATE DocumentBatch SET SummaryReportXml = @1 WHERE DocumentBatchUid = @0", batch, "<AggregateSummary DocumentBatchUid=\"" + batch + "\"><Measure ID=\"M1\" Total=\"7\"/></AggregateSummary>");
            OwinContext context = new OwinContext();
            // Each total becomes a link to Parse.htm/prmLinkTotals that carries the batch and the
            // measure, with the ampersand encoded. When a context is given, its response content
            // type is set too.
            Assert.Contains("\"Parse.htm/prmLinkTotals?DocumentBatchUid=" + batch + "&amp;MeasureID=M1\">7</a>", new DocumentBatchAggregate().GetAggregateHmtl(Rows.DBContext, context, batch, false));
            Assert.Equal("text/html", context.Response.ContentType);
            // With export set, the batch type's final stylesheet turns the summary into lowercase
            // measure elements with reportedPatients, shown as escaped XML.
            Assert.Contains("&lt;measure id=&quot;M1&quot; reportedPatients=&quot;7&quot; /&gt;", new DocumentBatchAggregate().GetAggregateHmtl(Rows.DBContext, context, batch, true));

            // A batch type with an empty final export stylesheet shows the summary unchanged.
            Guid plain = Rows.Batch("NOFINAL", null);
            Rows.Sql("INSERT INTO ListRuleMeasure (RuleMeasureUid, Name, Cat3_Final_XSLT) VALUES (UUID(), 'NOFINAL', '')");
            Rows.Sql("UPDATE DocumentBatch SET SummaryReportXml = '<AggregateSummary/>' WHERE DocumentBatchUid = @0", plain);
            Assert.Contains("&lt;AggregateSummary /&gt;", new DocumentBatchAggregate().GetAggregateHmtl(Rows.DBContext, null, plain, true));
        }

        [Fact]
        public async Task HyperlinksLeadFromTheSummaryToThePatientsOfATotalAndBack()
        {
            Guid batch = ReportedBatch();
            await new DocumentBatchAggregate().GenerateDocumentBatchAggregateAsync(Rows.DBContext, batch);

            // The answer is an array: its first item is true and its second is the HTML. The Uid
            // in this query is quoted.
            object[] summary = new DocumentBatchAggregate().HandleHyperlinkClicked(Rows.DBContext, "Parse.htm/GoToSummary", "DocumentBatchUid='" + batch + "'");
            Assert.Equal(true, summary[0]);
            // Takes the href of the M2 total, turns &amp; back into &, and splits it into the path
            // and the query for the next click.
            string[] link = Regex.Match((string)summary[1], "href=\"([^\"]*MeasureID=M2)\"").Groups[1].Value.Replace("&amp;", "&").Split('?');

            object[] patients = new DocumentBatchAggregate().HandleHyperlinkClicked(Rows.DBContext, link[0], link[1]);
            Assert.Equal(true, patients[0]);
            // Newlines are removed so the pattern can span lines. Patients appear last name first,
            // in this order.
            Assert.Matches("Jones, Bob.*Smith, Ann", ((string)patients[1]).Replace("\n", ""));
            Assert.DoesNotContain("Failed", (string)patients[1]);
            Assert.Contains("href=\"Parse.htm/GoToSummary?DocumentBatchUid=" + batch + "\"", (string)patients[1]);

            // Any other path answers a placeholder page.
            Assert.Contains("Measure details go here", (string)new DocumentBatchAggregate().HandleHyperlinkClicked(Rows.DBContext, "Parse.htm/Other", "DocumentBatchUid=" + batch)[1]);
        }
    }
}
