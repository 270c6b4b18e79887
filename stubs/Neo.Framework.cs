// Stand-in for the Neo mapper's base classes (Neo.Framework, Neo.Core.Util), which cannot be had:
// an entity holds its row's columns, and a factory finds entities of its type in an ObjectContext.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Neo.Core;

namespace Neo.Framework
{
    public abstract class EntityObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal bool IsDeleted;

        public ObjectContext Context { get; internal set; }

        /// <summary>Marks the row to be deleted by the context's next SaveChanges.</summary>
        public void Delete()
        {
            this.IsDeleted = true;
        }

        protected object this[string column]
        {
            get { return this.Values[column]; }
            set
            {
                this.Values[column] = value;
                this.Changed.Add(column);
            }
        }
    }

    public abstract class EntityFactory<T> where T : EntityObject, new()
    {
        private readonly ObjectContext context;

        protected EntityFactory(ObjectContext context)
        {
            this.context = context;
        }

        public T FindFirst(string qualifierFormat, params object[] args)
        {
            return this.Find(qualifierFormat, args).FirstOrDefault();
        }

        public IEntityObjectList<T> Find(string qualifierFormat, params object[] args)
        {
            return this.context.Select<T>(Qualifier.Format(qualifierFormat, args));
        }

        public T FindObject(Guid uid)
        {
            return this.context.GetObjectFromTable<T>(uid);
        }
    }
}

namespace Neo.Core.Util
{
    public static class ObjectHelper
    {
        public static object ConvertType(string text, Type type)
        {
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
