// Stand-in for the host's task runner (cyviRix.Framework.Service), which is not part of this
// project: it runs each service task on a worker thread under a new ID until the task completes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Util;

namespace cyviRix.Framework.Service
{
    public interface IServiceTask
    {
        object Start(object[] parameters, IContext[] contexts);
        string StatusMessage { get; }
        int StatusPercentComplete { get; }
        bool Cancel { get; set; }
    }

    public class AsyncTask
    {
        public AsyncTask(Guid id, IServiceTask instance)
        {
            this.ID = id;
            this.Instance = instance;
        }

        public Guid ID { get; private set; }
        public IServiceTask Instance { get; private set; }
    }

    public class ServiceTaskManager
    {
        private static readonly List<AsyncTask> tasks = new List<AsyncTask>();

        /// <summary>
        /// Starts the task on a worker thread and returns its ID at once. An exception that the task
        /// throws is logged and ends its entry.
        /// </summary>
        public static Guid Start(IServiceTask instance, object[] parameters, params IContext[] contexts)
        {
            AsyncTask task = new AsyncTask(Guid.NewGuid(), instance);
            lock (tasks)
                tasks.Add(task);
            new Thread(() =>
            {
                try
                {
                    instance.Start(parameters, contexts);
                }
                catch (Exception e)
                {
                    Logging.MyLogger.Error(ErrorMessage.FullExceptionAndStack(e));
                }
                finally
                {
                    Complete(instance);
                }
            }) { IsBackground = true }.Start();
            return task.ID;
        }

        /// <summary>The running tasks whose instance is of that type or derives from it.</summary>
        public static List<AsyncTask> GetAsyncTask(Type type)
        {
            lock (tasks)
                return tasks.Where(task => type.IsInstanceOfType(task.Instance)).ToList();
        }

        public static void Complete(IServiceTask instance)
        {
            lock (tasks)
                tasks.RemoveAll(task => task.Instance == instance);
        }

        public void Cancel(Guid id)
        {
            lock (tasks)
                foreach (AsyncTask task in tasks.Where(task => task.ID == id))
                    task.Instance.Cancel = true;
        }
    }
}
