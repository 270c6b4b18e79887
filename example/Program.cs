// The host's part: reads one command a line from standard input and calls the batch tasks and
// handlers as the quality-reporting server does. Task commands start a service task and return at
// once; `wait` waits for the running tasks.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using cyviRix.Framework.Context;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Service;
using cyviRix.PQRS.ServerUtil;
using Microsoft.Owin;
using Neo.Core;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Reads lines until standard input ends and ReadLine gives null. One DBContext serves
        /// every command. The first word picks the command and the remaining words become its
        /// arguments.
        /// </summary>
        public static void Main()
        {
            log4net.Config.BasicConfigurator.Configure();
            DBContext dbContext = new DBContext();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries drops repeated spaces, so a blank or all-space line yields no
                // words and is skipped.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    Run(dbContext, words[0], words.Skip(1).ToArray());
                }
                catch (Exception e)
                {
                    // An exception from a command, such as a malformed Guid or a missing argument,
                    // is printed, and the loop goes on with the next line.
                    Console.WriteLine(ErrorMessage.FullErrorMessage(e));
                }
            }
        }

        private static void Run(DBContext dbContext, string command, string[] args)
        {
            // Only summary and patient read this flag. "summary <uid> xml" gives two arguments and
            // sets it, while any other second word leaves it false.
            bool xml = args.Length > 1 && args[1] == "xml";
            switch (command)
            {
                case "aggregate":
                    Guid[] uids = args.Select(arg => new Guid(arg)).ToArray();
                    // One Guid is passed bare and several as an array: "aggregate A" hands the
                    // task a Guid, and "aggregate A B" a Guid[2]. With no arguments, an empty
                    // array is passed.
                    object parameter = uids.Length == 1 ? (object)uids[0] : uids;
                    // Start returns the new task's ID at once while the task runs in the
                    // background; use status or wait to follow it.
                    Console.WriteLine("task " + ServiceTaskManager.Start(new DocumentBatchAggregate(), new[] { parameter }, dbContext));
                    break;
                case "individual":
                    Console.WriteLine("task " + ServiceTaskManager.Start(new DocumentBatchIndividual(), new object[] { new Guid(args[0]) }, dbContext));
                    break;
                case "status":
                    // Every task the manager holds has an IServiceTask instance, so this lists all
                    // running tasks with their message and percentage.
                    foreach (AsyncTask task in ServiceTaskManager.GetAsyncTask(typeof(IServiceTask)))
                        Console.WriteLine(task.ID + " " + task.Instance.StatusMessage + " " + task.Instance.StatusPercentComplete + "%");
                    break;
                case "wait":
                    // Polls every 100 ms until no task is left. A task that never ends keeps wait
                    // from returning and blocks all later commands.
                    while (ServiceTaskManager.GetAsyncTask(typeof(IServiceTask)).Count > 0)
                        Thread.Sleep(100);
                    break;
                case "running":
                    Console.WriteLine(new DocumentBatchService().FindRunningService(dbContext, new Guid(args[0])));
                    break;
                case "stop":
                    Console.WriteLine(new DocumentBatchService().StopRunningService(dbContext, new Guid(args[0])));
                    break;
                case "aggregate-async":
                    // The brackets mark the result's edges, so an empty string prints as [].
                    Console.WriteLine("[" + new DocumentBatchAggregate().GenerateDocumentBatchAggregateAsync(dbContext, new Guid(args[0])).Result + "]");
                    break;
                case "summary":
                    // A fresh OwinContext gives the handler a response on which to set its content
                    // type. That type is printed before the page, and a null page prints a
                    // placeholder instead.
                    OwinContext context = new OwinContext();
                    string page = new DocumentBatchAggregate().GetAggregateHmtl(dbContext, context, new Guid(args[0]), xml);
                    Console.WriteLine(context.Response.ContentType);
                    Console.WriteLine(page ?? "(no summary yet)");
                    break;
                case "link":
                    // Both arguments pass through unchanged, and the first two elements of the
                    // returned array are printed; a shorter array throws and Main reports it.
                    object[] result = new DocumentBatchAggregate().HandleHyperlinkClicked(dbContext, args[0], args[1]);
                    Console.WriteLine(result[0]);
                    Console.WriteLine(result[1]);
                    break;
                case "patient":
                    Console.WriteLine(new DocumentBatchIndividual().GetIndividualHtml(dbContext, new Guid(args[0]), xml));
                    break;
                case "final":
                    using (ObjectContext oc = dbContext.GetObjectContext("Example.final"))
                        Console.WriteLine(new DocumentBatchIndividual().GenerateFinalPatientReportXml(oc, File.ReadAllText(args[1]), args[0]));
                    break;
                case "timeout":
                    int timeout;
                    bool found = DocumentBatchAggregate.GetQueryTimeout(dbContext, out timeout);
                    // Prints whether a timeout setting was found, followed by the value
                    // GetQueryTimeout put out.
                    Console.WriteLine(found + " " + timeout);
                    break;
                case "measures":
                    using (ObjectContext oc = dbContext.GetObjectContext("Example.measures"))
                    {
                        // Usage is "measures <batchType> <measureUids>". Both calls take the
                        // measure UIDs first and the batch type second, the order
                        // AggregateReportGenerator uses.
                        Console.WriteLine(DocumentBatchAggregate.GetMeasureIDs(oc, args[1], args[0]));
                        Console.WriteLine(new DocumentBatchAggregate().GetMeasureNames(oc, args[1], args[0]));
                    }
                    break;
                case "mapping":
                    using (ObjectContext oc = dbContext.GetObjectContext("Example.mapping"))
                        Console.WriteLine(DocumentBatchAggregate.GetAggregateFieldMapping(oc, args[0]));
                    break;
                case "clear-errors":
                    // ClearBatchErrors returns nothing, so "done" confirms only that it finished
                    // without throwing.
                    new DocumentBatchIndividual().ClearBatchErrors(dbContext, new Guid(args[0]));
                    Console.WriteLine("done");
                    break;
                case "clear-generating":
                    Console.WriteLine(new DocumentBatchService().ClearGenerating(dbContext, new Guid(args[0])));
                    break;
                case "clear":
                    Console.WriteLine(new DocumentBatchService().ClearIndividual(dbContext, new Guid(args[0])));
                    break;
                case "delete":
                    Console.WriteLine(new DocumentBatchService().DeleteBatch(dbContext, new Guid(args[0])));
                    break;
                default:
                    Console.WriteLine("unknown command: " + command);
                    break;
            }
        }
    }
}
