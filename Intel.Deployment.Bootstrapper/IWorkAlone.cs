/*
 * Declares paired enter and leave calls for a concurrency lock that implementing types own.
 */
namespace Intel.Deployment.Bootstrapper
{

    public interface IWorkAlone
    {
        void EnterConcurrencyLock();
        void LeaveConcurrencyLock();
    };
}
