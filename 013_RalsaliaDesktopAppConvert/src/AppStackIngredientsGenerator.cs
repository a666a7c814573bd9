/*
 * Factory injected into AppConverter; each call returns a new worker, so no worker state carries
 * between calls.
 */
namespace Ralsalia.Desktop.AppConvert
{
    public class AppStackIngredientsGenerator : IAppStackIngredientsGenerator
    {
        public IAppStackHive CreateAppStackHive()
        {
            return new AppStackHive();
        }

        public IAppStackHardLinkAndManifest CreateAppStackHardLinkAndManifest()
        {
            return new AppStackHardLinkAndManifest();
        }
    }
}
