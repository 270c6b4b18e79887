// Stand-in for the Neo mapper's commands (Neo.Database), which cannot be had: a stored procedure's
// name with its parameters, run by ObjectContext.
using System.Collections.Generic;
using System.Data;

namespace Neo.Database
{
    public class DataStoreCommand
    {
        public DataStoreCommand(string commandText)
        {
            this.CommandText = commandText;
            this.Parameters = new List<IDataParameter>();
        }

        public string CommandText { get; private set; }
        public List<IDataParameter> Parameters { get; private set; }

        public void AddParameter(string parameterName, object value)
        {
            this.Parameters.Add(new DbDataParameter(parameterName, value));
        }
    }

    public class DbObjectContextCommand : DataStoreCommand
    {
        public DbObjectContextCommand(string commandText) : base(commandText)
        {
        }
    }

    public class DbDataParameter : IDataParameter
    {
        public DbDataParameter(string parameterName, object value)
        {
            this.ParameterName = parameterName;
            this.Value = value;
            this.Direction = ParameterDirection.Input;
        }

        public DbType DbType { get; set; }
        public ParameterDirection Direction { get; set; }
        public bool IsNullable { get { return true; } }
        public string ParameterName { get; set; }
        public string SourceColumn { get; set; }
        public DataRowVersion SourceVersion { get; set; }
        public object Value { get; set; }
    }
}
