using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A setting of the product, found by its ParameterName.
    /// </summary>
    public class ListProductParameter : EntityObject
    {
        public int IntegerValue { get { return (int)this["IntegerValue"]; } }
        public int? IntegerValueNull { get { return (int?)this["IntegerValue"]; } }
    }

    public class ListProductParameterFactory : EntityFactory<ListProductParameter>
    {
        public ListProductParameterFactory(ObjectContext context) : base(context)
        {
        }
    }
}
