namespace Ralsalia.Desktop.AppConvert
{
    public interface IAppStackIngredientsGenerator
    {
        IAppStackHive CreateAppStackHive();
        IAppStackHardLinkAndManifest CreateAppStackHardLinkAndManifest();
    }
}
