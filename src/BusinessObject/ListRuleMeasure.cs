/*
 * Maps a ListRuleMeasure row to read-only properties: the batch type's Cat1 and Cat3 stylesheets,
 * the Cat3 generator name, the patient-detail stylesheets and the field mapping. Each is read by
 * column name through the base indexer, and nothing here writes the row. The factory only hands
 * its ObjectContext to the base factory.
 */
using System;
using Neo.Core;
using Neo.Framework;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// The stylesheets and the aggregate generator of one batch type, found by its Name.
    /// </summary>
    public class ListRuleMeasure : EntityObject
    {
        public Guid RuleMeasureUid { get { return (Guid)this["RuleMeasureUid"]; } }
        public string Cat1_XSLT { get { return (string)this["Cat1_XSLT"]; } }
        public string Cat1_XSL { get { return (string)this["Cat1_XSL"]; } }
        public string Cat3_GeneratorAQN { get { return (string)this["Cat3_GeneratorAQN"]; } }
        public string Cat3_XSLT { get { return (string)this["Cat3_XSLT"]; } }
        public string Cat3_XSL { get { return (string)this["Cat3_XSL"]; } }
        public string Cat3_Final_XSLT { get { return (string)this["Cat3_Final_XSLT"]; } }
        public string Cat3_PatientDetail_XSLT { get { return (string)this["Cat3_PatientDetail_XSLT"]; } }
        public string Cat3_PatientDetail_XSL { get { return (string)this["Cat3_PatientDetail_XSL"]; } }
        public string Cat3_FieldMapping { get { return (string)this["Cat3_FieldMapping"]; } }
    }

    public class ListRuleMeasureFactory : EntityFactory<ListRuleMeasure>
    {
        public ListRuleMeasureFactory(ObjectContext context) : base(context)
        {
        }
    }
}
