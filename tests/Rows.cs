/*
 * Shared helpers for the tests. They provide a DBContext for the code under test, raw SQL through
 * MySqlConnector with positional parameters, and inserts that return the new Uid. They also read
 * columns keyed by table name plus Uid, and start a service task and block until it ends.
 */
using System;
using System.Linq;
using System.Threading;
using cyviRix.Framework.Context;
using cyviRix.Framework.Service;
using MySqlConnector;

namespace Tests
{
    /// <summary>
    /// Rows that a test inserts into the database of db/setup.sh, and a task run through
    /// ServiceTaskManager as the host runs it.
    /// </summary>
    static class Rows
    {
        public static readonly DBContext DBContext = new DBContext();
        /// <summary>
        /// Read from the same environment variable as DBContext's no-argument constructor, with a
        /// fixed local fallback.
        /// </summary>
        static readonly string connectionString = Environment.GetEnvironmentVariable("PQRS_DB") ?? "Server=localhost;Database=pqrs;User ID=pqrs;Password=pqrs";

        /// <summary>Runs the SQL with the arguments as @0, @1, ... and returns its first value.</summary>
        public static object Sql(string sql, params object[] args)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                for (int i = 0; i < args.Length; i++)
                    command.Parameters.AddWithValue("@" + i, args[i] ?? DBNull.Value);
                connection.Open();
                object value = command.ExecuteScalar();
                // ExecuteScalar gives null when there is no row, so a missing row and a NULL
                // column both come back as null.
                return value is DBNull ? null : value;
            }
        }

        public static Guid Insert(string table, params object[] values)
        {
            Guid uid = Guid.NewGuid();
            // The new Uid fills the first column. For example, Insert("Measure", "PQRS", "M1",
            // "One") runs INSERT INTO Measure VALUES (@0, @1, @2, @3).
            Sql("INSERT INTO " + table + " VALUES (@0" + string.Concat(values.Select((value, i) => ", @" + (i + 1))) + ")", new object[] { uid }.Concat(values).ToArray());
            return uid;
        }

        public static string Parameters(string provider, params Guid[] measureUids)
        {
            // The period is fixed, the ProviderUid is new on each call, and the measure Uids are
            // joined by commas.
            return "<parameters><StartDate>2026-01-01</StartDate><EndDate>2026-12-31</EndDate><MeasureUid>" + string.Join(",", measureUids)
                + "</MeasureUid><ProviderUid>" + Guid.NewGuid() + "</ProviderUid><Provider>" + provider + "</Provider></parameters>";
        }

        public static Guid Batch(string batchType, string parametersXml)
        {
            Guid uid = Guid.NewGuid();
            Sql("INSERT INTO DocumentBatch (DocumentBatchUid, BatchType, ReportParametersXml) VALUES (@0, @1, @2)", uid, batchType, parametersXml);
            return uid;
        }

        public static Guid BatchPatient(Guid documentBatchUid, Guid patientUid, string report, string error)
        {
            return Insert("DocumentBatchPatient", documentBatchUid, patientUid, report, error);
        }

        public static Guid Patient(string firstName, string lastName)
        {
            return Insert("Patient", firstName, lastName, new DateTime(1950, 2, 3));
        }

        public static object Column(string table, string column, Guid uid)
        {
            // The key column is the table name followed by Uid, for example DocumentBatchUid.
            return Sql("SELECT " + column + " FROM " + table + " WHERE " + table + "Uid = @0", uid);
        }

        public static Guid Start(IServiceTask task, object parameter)
        {
            // The parameter becomes the run's single argument, and the returned Guid identifies
            // the run.
            return ServiceTaskManager.Start(task, new[] { parameter }, DBContext);
        }

        public static void Wait(IServiceTask task)
        {
            // Polls every 20 ms while the task's instance is still listed among the running tasks.
            while (ServiceTaskManager.GetAsyncTask(typeof(IServiceTask)).Any(running => running.Instance == task))
                Thread.Sleep(20);
        }
    }
}
