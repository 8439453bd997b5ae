/*
 * Opens a volatile ingest session for one logical type and returns it wrapped in a Result.
 */
namespace TalreVio;

public interface ILorrovexEngineVolatileIngest
{
    Robotico.Result.Result<ILorrovexVolatileIngestSession> TryBeginVolatileIngest(string logicalTypeName);
}
