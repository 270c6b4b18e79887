using System;

namespace cyviRix.PQRS.ServerUtil
{
    /// <summary>
    /// Builds a batch's intermediate aggregate XML. ListRuleMeasure.Cat3_GeneratorAQN names the
    /// implementation for each batch type.
    /// </summary>
    public interface IAggregateReportGenerator : IDisposable
    {
        string GenerateDocument(Guid documentBatchUid);
    }
}
