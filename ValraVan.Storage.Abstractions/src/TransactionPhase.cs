/*
 * Names three transaction phases that match the Begin, Commit and Rollback calls on IUnitOfWork.
 */
namespace ValraVan.Storage.Abstractions;

public enum TransactionPhase
{
    Begin,
    Commit,
    Rollback
}
