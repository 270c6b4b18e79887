// Stand-in for the Neo object-relational mapper (Neo.Core), which cannot be had: an object context
// over MariaDB through MySqlConnector. A table is named after its entity class, and its key is that
// name plus "Uid". SaveChanges writes changed columns and deleted rows by that key; commands call
// stored procedures.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using MySqlConnector;
using Neo.Database;
using Neo.Framework;

namespace Neo.Core
{
    public class ObjectContext : IDisposable
    {
        public enum LoadRules { All }

        private readonly string connectionString;
        private readonly List<EntityObject> entities = new List<EntityObject>();

        public ObjectContext(string connectionString)
        {
            this.connectionString = connectionString;
            this.ExtendedProperties = new Dictionary<string, object>();
        }

        public Dictionary<string, object> ExtendedProperties { get; private set; }

        public T GetObjectFromTable<T>(Guid uid) where T : EntityObject, new()
        {
            return this.GetObjectFromTable<T>(uid, LoadRules.All);
        }

        public T GetObjectFromTable<T>(Guid uid, LoadRules loadRules) where T : EntityObject, new()
        {
            return this.Select<T>(Qualifier.Format(typeof(T).Name + "Uid = {0}", uid)).FirstOrDefault();
        }

        public T GetObject<T>(FetchSpecification fetchSpecification) where T : EntityObject, new()
        {
            return this.Select<T>(fetchSpecification.Qualifier).FirstOrDefault();
        }

        internal EntityObjectList<T> Select<T>(Qualifier qualifier) where T : EntityObject, new()
        {
            string sql = "SELECT * FROM " + typeof(T).Name + " WHERE " + qualifier.Text;
            return (EntityObjectList<T>)this.Execute(sql, qualifier.Parameters, CommandType.Text, 30, command =>
            {
                EntityObjectList<T> list = new EntityObjectList<T>();
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T entity = new T { Context = this };
                        for (int i = 0; i < reader.FieldCount; i++)
                            entity.Values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        this.entities.Add(entity);
                        list.Add(entity);
                    }
                }
                return list;
            });
        }

        public void SaveChanges()
        {
            this.SaveChanges(false, 30);
        }

        /// <summary>
        /// forceUpdate is taken for the mapper's own concurrency rules, which this stand-in does
        /// not have: every change is written.
        /// </summary>
        public void SaveChanges(bool forceUpdate, int timeout)
        {
            foreach (EntityObject entity in this.entities.Where(entity => entity.IsDeleted || entity.Changed.Count > 0))
            {
                string table = entity.GetType().Name;
                string where = " WHERE " + table + "Uid = @key";
                List<IDataParameter> parameters = new List<IDataParameter> { new DbDataParameter("@key", entity.Values[table + "Uid"]) };
                string sql = "DELETE FROM " + table + where;
                if (!entity.IsDeleted)
                {
                    sql = "UPDATE " + table + " SET " + string.Join(", ", entity.Changed.Select(column => "`" + column + "` = @" + column)) + where;
                    parameters.AddRange(entity.Changed.Select(column => new DbDataParameter("@" + column, entity.Values[column])));
                }
                this.Execute(sql, parameters, CommandType.Text, timeout, command => command.ExecuteNonQuery());
                entity.Changed.Clear();
            }
            this.entities.RemoveAll(entity => entity.IsDeleted);
        }

        public object ExecuteScalar(DbObjectContextCommand command)
        {
            return this.Execute(command.CommandText, command.Parameters, CommandType.StoredProcedure, 30, c => c.ExecuteScalar());
        }

        public int ExecuteNonQuery(DataStoreCommand command)
        {
            return this.ExecuteNonQuery(command.CommandText, command.Parameters, 30);
        }

        public int ExecuteNonQuery(string procedure, List<IDataParameter> parameters, int timeout)
        {
            return (int)this.Execute(procedure, parameters, CommandType.StoredProcedure, timeout, command => command.ExecuteNonQuery());
        }

        private object Execute(string text, IEnumerable<IDataParameter> parameters, CommandType type, int timeout, Func<MySqlCommand, object> run)
        {
            using (MySqlConnection connection = new MySqlConnection(this.connectionString))
            using (MySqlCommand command = new MySqlCommand(text, connection) { CommandType = type, CommandTimeout = Math.Max(timeout, 0) })
            {
                foreach (IDataParameter parameter in parameters)
                    command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
                connection.Open();
                return run(command);
            }
        }

        public void Dispose()
        {
            this.entities.Clear();
        }
    }

    public class FetchSpecification
    {
        public FetchSpecification(Type entityType)
        {
            this.EntityType = entityType;
        }

        public Type EntityType { get; private set; }
        public Qualifier Qualifier { get; set; }
        /// <summary>Related objects to load with it; this stand-in loads them when they are read.</summary>
        public string[] Spans { get; set; }
    }

    /// <summary>
    /// A WHERE clause. In Format, {n} becomes a parameter, and a null argument compared with = or !=
    /// becomes IS NULL or IS NOT NULL.
    /// </summary>
    public class Qualifier
    {
        public string Text { get; private set; }
        public List<IDataParameter> Parameters { get; private set; }

        public static Qualifier Format(string format, params object[] args)
        {
            List<IDataParameter> parameters = new List<IDataParameter>();
            string text = Regex.Replace(format, @"(?:(!=|=)\s*)?\{(\d+)\}", match =>
            {
                object value = args[int.Parse(match.Groups[2].Value)];
                if (value == null && match.Groups[1].Success)
                    return match.Groups[1].Value == "=" ? "IS NULL" : "IS NOT NULL";
                string name = "@q" + parameters.Count;
                parameters.Add(new DbDataParameter(name, value));
                return match.Groups[1].Value + " " + name;
            });
            return new Qualifier { Text = text, Parameters = parameters };
        }
    }

    public interface IEntityObjectList<T> : IReadOnlyList<T>
    {
    }

    internal class EntityObjectList<T> : List<T>, IEntityObjectList<T>
    {
    }
}
