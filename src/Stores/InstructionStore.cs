using EPiServer.Data.Dynamic;
using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Stores;

/// <summary>
/// The quick instructions, kept in the CMS's Dynamic Data Store.
/// </summary>
public class InstructionStore
{
    private readonly DynamicDataStore _store = DynamicDataStoreFactory.Instance.GetStore(typeof(InstructionsDTO))
        ?? DynamicDataStoreFactory.Instance.CreateStore(typeof(InstructionsDTO));

    /// <summary>
    /// Inserts a new instruction, or updates the one it was loaded as (by its Id), also when renamed.
    /// </summary>
    public void Save(InstructionsDTO instruction) => _store.Save(instruction);

    public IEnumerable<InstructionsDTO> GetAll() => _store.Items<InstructionsDTO>();
}
