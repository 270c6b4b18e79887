/*
 * Tests of the DocumentBatchService clean-up calls and of the static lookups on
 * DocumentBatchAggregate, run against rows set up through Rows and read back with Rows.Column or
 * raw SQL. The delete and clear calls are checked both for what they remove and for what they
 * leave alone on another batch. The lookups cover the query timeout parameter, the measure IDs and
 * names chosen by batch type, and the field mapping of a named ListRuleMeasure row.
 */
using System;
using cyviRix.Framework.Exceptions;
using cyviRix.PQRS.ServerUtil;
using Neo.Core;
using Xunit;

namespace Tests
{
    public class DocumentBatchServiceTests
    {
        [Fact]
        public void DeleteBatchRemovesTheBatchWithItsPatientsAndRefusesAnUnknownOne()
        {
            Guid batch = Rows.Batch("CQM", null);
            Guid batchPatient = Rows.BatchPatient(batch, Guid.NewGuid(), null, null);

            // Deletion returns true and takes the patient rows along. Rows.Column returning null
            // shows that a row is gone.
            Assert.True(new DocumentBatchService().DeleteBatch(Rows.DBContext, batch));

            Assert.Null(Rows.Column("DocumentBatch", "BatchType", batch));
            Assert.Null(Rows.Column("DocumentBatchPatient", "PatientUid", batchPatient));
            // A second delete of the same batch throws.
            Assert.Throws<DeveloperException>(() => new DocumentBatchService().DeleteBatch(Rows.DBContext, batch));
        }

        [Fact]
        public void ClearGeneratingClearsStartTimesAndCountersAndSaysWhetherOneWasSet()
        {
            Guid batch = Rows.Batch("CQM", null);
            Rows.Sql("UPDATE DocumentBatch SET Individual_StartDateTime = NOW(), Aggregate_StartDateTime = NOW(), Aggregate_RuleNumber = 2, Aggregate_PatientNumber = 3, Aggregate_TotalPatientNumber = 4 WHERE DocumentBatchUid = @0", batch);

            Assert.True(new DocumentBatchService().ClearGenerating(Rows.DBContext, batch));

            // COALESCE is non-null while any of the five fields is still set, so a count of zero
            // means all were cleared.
            Assert.Equal(0L, Rows.Sql("SELECT COUNT(*) FROM DocumentBatch WHERE DocumentBatchUid = @0 AND COALESCE(Individual_StartDateTime, Aggregate_StartDateTime, Aggregate_RuleNumber, Aggregate_PatientNumber, Aggregate_TotalPatientNumber) IS NOT NULL", batch));
            // With nothing left set, a second clear answers false.
            Assert.False(new DocumentBatchService().ClearGenerating(Rows.DBContext, batch));
        }

        [Fact]
        public void ClearBatchErrorsAndClearIndividualTouchOnlyThatBatch()
        {
            // The second batch holds the same data, so the test can show that it is untouched.
            Guid batch = Rows.Batch("CQM", null), otherBatch = Rows.Batch("CQM", null);
            Guid batchPatient = Rows.BatchPatient(batch, Guid.NewGuid(), "<report/>", "failed");
            Guid otherPatient = Rows.BatchPatient(otherBatch, Guid.NewGuid(), "<report/>", "failed");
            Rows.Sql("UPDATE DocumentBatch SET Individual_StartDateTime = NOW() WHERE DocumentBatchUid IN (@0, @1)", batch, otherBatch);

            // ClearBatchErrors empties only the error, and the report stays.
            new DocumentBatchIndividual().ClearBatchErrors(Rows.DBContext, batch);
            Assert.Null(Rows.Column("DocumentBatchPatient", "Error", batchPatient));
            Assert.Equal("<report/>", Rows.Column("DocumentBatchPatient", "PatientReportXml", batchPatient));

            // ClearIndividual removes the reports and the start time of this batch only.
            Assert.True(new DocumentBatchService().ClearIndividual(Rows.DBContext, batch));
            Assert.Null(Rows.Column("DocumentBatchPatient", "PatientReportXml", batchPatient));
            Assert.Null(Rows.Column("DocumentBatch", "Individual_StartDateTime", batch));
            Assert.Equal("failed", Rows.Column("DocumentBatchPatient", "Error", otherPatient));
            Assert.Equal("<report/>", Rows.Column("DocumentBatchPatient", "PatientReportXml", otherPatient));
            Assert.NotNull(Rows.Column("DocumentBatch", "Individual_StartDateTime", otherBatch));
        }

        [Fact]
        public void GetQueryTimeoutReadsTheParameterRowAndNeedsItsValue()
        {
            int timeout;
            Rows.Sql("DELETE FROM ListProductParameter WHERE ParameterName = 'QualityReportQueryTimeout'");
            // With no parameter row, the call returns false and sets the timeout to -1.
            Assert.False(DocumentBatchAggregate.GetQueryTimeout(Rows.DBContext, out timeout));
            Assert.Equal(-1, timeout);

            // A row whose value column is NULL still counts as no timeout.
            Guid row = Rows.Insert("ListProductParameter", "QualityReportQueryTimeout", null);
            Assert.False(DocumentBatchAggregate.GetQueryTimeout(Rows.DBContext, out timeout));
            Assert.Equal(-1, timeout);

            Rows.Sql("UPDATE ListProductParameter SET IntegerValue = 45 WHERE ListProductParameterUid = @0", row);
            Assert.True(DocumentBatchAggregate.GetQueryTimeout(Rows.DBContext, out timeout));
            Assert.Equal(45, timeout);
        }

        [Fact]
        public void MeasureIDsAndNamesAreThoseOfTheBatchTypeAmongTheUidsGiven()
        {
            // Four measures span three batch types. P2 is inserted before P1, yet the answers come
            // back as P1 then P2.
            string uids = string.Join(",",
                Rows.Insert("Measure", "PQRS", "P2", "Second"), Rows.Insert("Measure", "PQRS", "P1", "First"),
                Rows.Insert("Measure", "HEDIS", "H1", "Hedis"), Rows.Insert("Measure", "CQM", "C1", "Clinical"));

            using (ObjectContext oc = Rows.DBContext.GetObjectContext("test"))
            {
                Assert.Equal("P1,P2", DocumentBatchAggregate.GetMeasureIDs(oc, uids, "PQRS"));
                Assert.Equal("First,Second", new DocumentBatchAggregate().GetMeasureNames(oc, uids, "PQRS"));
                Assert.Equal("H1", DocumentBatchAggregate.GetMeasureIDs(oc, uids, "HEDIS"));
                Assert.Equal("Hedis", new DocumentBatchAggregate().GetMeasureNames(oc, uids, "HEDIS"));
                // A type that is neither PQRS nor HEDIS picks the CQM measure in this data.
                Assert.Equal("C1", DocumentBatchAggregate.GetMeasureIDs(oc, uids, "OTHER"));
                Assert.Equal("Clinical", new DocumentBatchAggregate().GetMeasureNames(oc, uids, "OTHER"));
                // A Uid with no measure row gives an empty string, not null.
                Assert.Equal("", DocumentBatchAggregate.GetMeasureIDs(oc, Guid.NewGuid().ToString(), "PQRS"));
                Assert.Equal("", new DocumentBatchAggregate().GetMeasureNames(oc, Guid.NewGuid().ToString(), "PQRS"));
            }
        }

        [Fact]
        public void GetAggregateFieldMappingIsThatOfTheNamedRow()
        {
            // A fresh name keeps rows left by earlier runs from matching.
            string name = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Rows.Sql("INSERT INTO ListRuleMeasure (RuleMeasureUid, Name, Cat3_FieldMapping) VALUES (UUID(), @0, 'a=b')", name);

            using (ObjectContext oc = Rows.DBContext.GetObjectContext("test"))
                Assert.Equal("a=b", DocumentBatchAggregate.GetAggregateFieldMapping(oc, name));
        }
    }
}
