/*
 * Requests a flush for a plan and reports its Result through a callback.
 */
using Robotico.Result;

namespace TalreVio.Ram;

internal interface ILorrovexRamCoordinatorFlushChannel
{
    void RequestFlushWithCompletion(LorrovexRamPersistenceFlushPlan plan, Action<Result> onComplete);
}
