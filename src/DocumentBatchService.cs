/*
 * Base for batch service tasks. Init stores the database context and batch id that the DBContext
 * and DocumentBatchUid properties expose, and the derived task's patient loop reads the Cancel
 * flag. The other public methods take the context and batch id as arguments and work on any batch.
 * They find and cancel its running task through ServiceTaskManager, delete the batch, clear its
 * start markers and aggregate counters, and reset individual results. ClearIndividual chains them:
 * it cancels a running task, runs the ClearDocumentBatch command, then clears the start markers.
 */
using System.Collections.Generic;
using System.Data;
using Neo.Core;
using Neo.Database;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Exceptions;
using System.Linq;
using Neo.Framework;

namespace cyviRix.PQRS.ServerUtil
{
    public class DocumentBatchService
    {
        private IDBContext dbContext;
        private System.Guid documentBatchUid;
        private bool cancel;

        public DocumentBatchService()
        {
        }



        protected void Init(IDBContext dbContext, System.Guid documentBatchUid)
        {
            this.dbContext = dbContext;
            this.documentBatchUid = documentBatchUid;
        }

        /// <summary>
        /// Scans the async tasks registered for DocumentBatchService and returns the ID of the
        /// first one whose instance has this batch uid, or Guid.Empty when none matches; tasks
        /// without an instance are skipped.
        /// </summary>
        public System.Guid FindRunningService(IDBContext dbContext, System.Guid documentBatchUid)
        {
            foreach (cyviRix.Framework.Service.AsyncTask task in cyviRix.Framework.Service.ServiceTaskManager.GetAsyncTask(typeof(DocumentBatchService)))
            {
                if (task.Instance != null && (task.Instance as DocumentBatchService).DocumentBatchUid == documentBatchUid)
                {
                    return task.ID;
                }
            }
            return System.Guid.Empty;
        }

        /// <summary>
        /// Returns false when no running task is found; otherwise it asks a new ServiceTaskManager
        /// to cancel that task and returns true.
        /// </summary>
        public bool StopRunningService(IDBContext dbContext, System.Guid documentBatchUid)
        {
            System.Guid serviceUid = this.FindRunningService(dbContext, documentBatchUid);
            if (serviceUid == System.Guid.Empty)
            {
                return false;
            }

            cyviRix.Framework.Service.ServiceTaskManager manager = new cyviRix.Framework.Service.ServiceTaskManager();
            manager.Cancel(serviceUid);
            return true;
        }

        /// <summary>
        /// Returns true on success; a batch that cannot be loaded throws instead of returning
        /// false.
        /// </summary>
        public bool DeleteBatch(IDBContext dbContext, System.Guid documentBatchUid)
        {
            using (ObjectContext objectContext = dbContext.GetObjectContext("DocumentBatchServerUtil.DeleteBatchData"))
            {
                cyviRix.Prm.BusinessObject.DocumentBatch documentBatch = objectContext.GetObjectFromTable<cyviRix.Prm.BusinessObject.DocumentBatch>(documentBatchUid, ObjectContext.LoadRules.All);
                if (documentBatch == null)
                {
                    throw new DeveloperException("The DocumentBatch could not be loaded " + documentBatchUid.ToString());
                }

                documentBatch.Delete();
                objectContext.SaveChanges();
                return true;
            }
        }

        /// <summary>
        /// Returns true when either start marker was set. Clearing the aggregate marker also clears
        /// its patient and rule counters, and the save runs even when nothing changed.
        /// </summary>
        public bool ClearGenerating(IDBContext dbContext, System.Guid documentBatchUid)
        {
            bool clean = false;
            using (ObjectContext objectContext = dbContext.GetObjectContext("ClearGenerating.DeleteBatchData"))
            {
                cyviRix.Prm.BusinessObject.DocumentBatch documentBatch = objectContext.GetObjectFromTable<cyviRix.Prm.BusinessObject.DocumentBatch>(documentBatchUid, ObjectContext.LoadRules.All);
                if (documentBatch == null)
                {
                    throw new DeveloperException("The DocumentBatch could not be loaded " + documentBatchUid.ToString());
                }

                if (documentBatch.Individual_StartDateTimeNull != null)
                {
                    documentBatch.Individual_StartDateTimeNull = null;
                    clean = true;
                }

                if (documentBatch.Aggregate_StartDateTimeNull != null)
                {
                    documentBatch.Aggregate_StartDateTimeNull = null;
                    documentBatch.Aggregate_PatientNumberNull = null;
                    documentBatch.Aggregate_TotalPatientNumberNull = null;
                    documentBatch.Aggregate_RuleNumber = null;
                    clean = true;
                }

                objectContext.SaveChanges();
                return clean;
            }
        }

        /// <summary>
        /// A running task for the batch is cancelled before the ClearDocumentBatch command runs,
        /// and the start markers are reset last, so the batch no longer shows as generating.
        /// Returns true whenever no exception is thrown.
        /// </summary>
        public bool ClearIndividual(IDBContext dbContext, System.Guid documentBatchUid)
        {
            if(this.FindRunningService(dbContext, documentBatchUid) != System.Guid.Empty)
            {
                this.StopRunningService(dbContext, documentBatchUid);
            }

            using (var objectContext = dbContext.GetObjectContext("DocumentBatchService.ClearIndividual"))
            {
                objectContext.ExecuteNonQuery("ClearDocumentBatch", new List<IDataParameter>
                {
                    new DbDataParameter("documentBatchUid", documentBatchUid),
                }, -1);

                this.ClearGenerating(dbContext, documentBatchUid);
                return true;
            }
        }

        public System.Guid DocumentBatchUid
        {
            get { return this.documentBatchUid; }
        }

        public IDBContext DBContext
        {
            get
            {
                return dbContext;
            }
        }

        /// <summary>
        /// Read by the derived task's patient loop before each patient; setting it to true ends
        /// that loop at its next check.
        /// </summary>
        public bool Cancel
        {
            get
            {
                return cancel;
            }
            set
            {
                cancel = value;
            }
        }
    }
}
