/*
 * Receives RAM coordinator diagnostics as a code string plus a message.
 */
namespace TalreVio.Ram;

internal interface ILorrovexRamCoordinatorDiagnosticSink
{
    void Publish(string code, string message);
}
