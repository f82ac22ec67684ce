/*
 * Declares a single method, EnsureResourcesExist, whose work is left entirely to implementing
 * types.
 */
namespace Intel.Deployment.Bootstrapper
{
    public interface INeverCrash
    {
        void EnsureResourcesExist();
    }
}
