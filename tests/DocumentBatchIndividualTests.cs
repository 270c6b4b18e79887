/*
 * Tests of DocumentBatchIndividual, which writes the missing per-patient report XML of a batch.
 * Each test builds its rows through Rows. It then runs the task through Rows.Start and Rows.Wait,
 * or calls Start directly to see it throw. Afterwards it reads each patient's stored report or
 * error, the task's status, and whether DocumentBatchService can find and stop a running task by
 * its batch.
 */
using System;
using System.Threading;
using System.Xml.Linq;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;
using cyviRix.PQRS.ServerUtil;
using Neo.Core;
using Xunit;

namespace Tests
{
    public class DocumentBatchIndividualTests
    {
        static Guid CqmBatch()
        {
            return Rows.Batch("CQM", Rows.Parameters("Dr Lee", Rows.Insert("Measure", "CQM", "C9", "Nine")));
        }

        [Fact]
        public void IndividualTaskMakesTheMissingReportsAndStoresEachPatientsError()
        {
            Guid batch = CqmBatch();
            // There are three rows: one that already has a report, one waiting for its report, and
            // one whose patient Uid matches no Patient row.
            Guid done = Rows.BatchPatient(batch, Rows.Patient("Ann", "Smith"), "<kept/>", null);
            Guid pending = Rows.BatchPatient(batch, Rows.Patient("Bob", "Jones"), null, null);
            Guid missing = Rows.BatchPatient(batch, Guid.NewGuid(), null, null);
            DocumentBatchIndividual task = new DocumentBatchIndividual();
            Rows.Start(task, batch);
            Rows.Wait(task);

            Assert.Equal("<kept/>", Rows.Column("DocumentBatchPatient", "PatientReportXml", done));
            XElement report = XElement.Parse((string)Rows.Column("DocumentBatchPatient", "PatientReportXml", pending));
            Assert.Equal("Bob Jones", (string)report.Element("patient").Attribute("name"));
            // The end of the reporting period comes from the EndDate of the batch parameters.
            Assert.Equal("2026-12-31", (string)report.Element("reportingPeriod").Attribute("end"));
            Assert.Equal("C9", (string)report.Element("measures").Element("measure").Attribute("id"));
            // A patient that cannot be loaded gets its error stored on its own row instead of
            // stopping the batch.
            Assert.EndsWith("could not be loaded.", (string)Rows.Column("DocumentBatchPatient", "Error", missing));
            // The batch start time is cleared once the run ends.
            Assert.Null(Rows.Column("DocumentBatch", "Individual_StartDateTime", batch));
            // Only the two rows without a report are processed, so the status reads 2 out of 2
            // rather than 3.
            Assert.Equal("DocumentBatchUid: " + batch + ". Processing: 2 out of 2.", task.StatusMessage);
            Assert.Equal(100, task.StatusPercentComplete);
        }

        [Fact]
        public void IndividualTaskRefusesABatchWithoutProviderDatesOrKnownMeasures()
        {
            string measures = "<MeasureUid>" + Rows.Insert("Measure", "CQM", "C9", "Nine") + "</MeasureUid>";
            // Each parameter set lacks one thing: the first has no ProviderUid, the second no
            // EndDate, and the third names a measure Uid with no row.
            foreach (string parameters in new[] {
                "<parameters><StartDate>2026-01-01</StartDate><EndDate>2026-12-31</EndDate>" + measures + "</parameters>",
                "<parameters><StartDate>2026-01-01</StartDate>" + measures + "<ProviderUid>x</ProviderUid></parameters>",
                "<parameters><StartDate>2026-01-01</StartDate><EndDate>2026-12-31</EndDate><MeasureUid>" + Guid.NewGuid() + "</MeasureUid><ProviderUid>x</ProviderUid></parameters>" })
            {
                Guid batch = Rows.Batch("CQM", parameters);
                Guid pending = Rows.BatchPatient(batch, Rows.Patient("Bob", "Jones"), null, null);

                // Calling Start directly lets the DeveloperException surface, and no report has
                // been written before it.
                Assert.Throws<DeveloperException>(() => new DocumentBatchIndividual().Start(new object[] { batch }, new IContext[] { Rows.DBContext }));
                Assert.Null(Rows.Column("DocumentBatchPatient", "PatientReportXml", pending));
            }
        }

        [Fact]
        public void ARunningIndividualTaskIsFoundByItsBatchAndStops()
        {
            Guid batch = CqmBatch();
            // The sequence table yields a thousand rows for one patient, enough that the task is
            // still running when it is stopped.
            Rows.Sql("INSERT INTO DocumentBatchPatient SELECT UUID(), @0, @1, NULL, NULL FROM seq_1_to_1000", batch, Rows.Patient("Ann", "Smith"));
            DocumentBatchService service = new DocumentBatchService();
            Assert.Equal(Guid.Empty, service.FindRunningService(Rows.DBContext, batch));
            Assert.False(service.StopRunningService(Rows.DBContext, batch));

            DocumentBatchIndividual task = new DocumentBatchIndividual();
            Guid id = Rows.Start(task, batch);
            // Waits up to a minute for some progress, so the task is surely running before the
            // lookup.
            Assert.True(SpinWait.SpinUntil(() => task.StatusPercentComplete > 0, 60000));
            Assert.Equal(id, service.FindRunningService(Rows.DBContext, batch));
            Assert.True(service.StopRunningService(Rows.DBContext, batch));
            Rows.Wait(task);

            // Some rows, but not all, still lack a report, which shows the stop took effect
            // part-way through.
            Assert.InRange((long)Rows.Sql("SELECT COUNT(*) FROM DocumentBatchPatient WHERE DocumentBatchUid = @0 AND PatientReportXml IS NULL", batch), 1, 999);
            Assert.Equal(Guid.Empty, service.FindRunningService(Rows.DBContext, batch));
        }

        [Fact]
        public void GetIndividualHtmlRendersTheStoredReportOrItsXml()
        {
            Guid batch = CqmBatch();
            Guid reported = Rows.BatchPatient(batch, Guid.NewGuid(), "<ClinicalDocument><patient name=\"Ann Smith\"/></ClinicalDocument>", null);
            Guid unreported = Rows.BatchPatient(batch, Guid.NewGuid(), null, "failed");

            // Without the XML flag the report is rendered with the patient's name as heading. With
            // it, the raw XML is shown escaped. A row without a report throws.
            Assert.Contains("<h1>Ann Smith</h1>", new DocumentBatchIndividual().GetIndividualHtml(Rows.DBContext, reported, false));
            Assert.Contains("&lt;patient name=&quot;Ann Smith&quot; /&gt;", new DocumentBatchIndividual().GetIndividualHtml(Rows.DBContext, reported, true));
            Assert.Throws<DeveloperException>(() => new DocumentBatchIndividual().GetIndividualHtml(Rows.DBContext, unreported, false));
        }

        [Fact]
        public void GenerateFinalPatientReportXmlAppliesTheBatchTypesCat1Stylesheet()
        {
            using (ObjectContext oc = Rows.DBContext.GetObjectContext("test"))
            {
                // The HEDIS stylesheet maps DocumentType to the type attribute, BirthDate to the
                // patient's birthDate, and each Measure ID into measures/measure.
                XElement report = XElement.Parse(new DocumentBatchIndividual().GenerateFinalPatientReportXml(oc,
                    "<PatientIntermediate DocumentType=\"CCD\" FirstName=\"Ann\" LastName=\"Smith\" BirthDate=\"1950-02-03\" StartDate=\"2026-01-01\" EndDate=\"2026-12-31\"><Measure ID=\"H1\"/></PatientIntermediate>", "HEDIS"));

                Assert.Equal("CCD", (string)report.Attribute("type"));
                Assert.Equal("1950-02-03", (string)report.Element("patient").Attribute("birthDate"));
                Assert.Equal("H1", (string)report.Element("measures").Element("measure").Attribute("id"));
            }
        }
    }
}
