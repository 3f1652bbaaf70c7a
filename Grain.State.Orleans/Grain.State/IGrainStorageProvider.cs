/*
 * Orleans grain storage that also exposes a name for the provider.
 */
namespace Grain.State
{
    public interface IGrainStorageProvider : Orleans.Storage.IGrainStorage
    {
        string ProviderName { get; }
    }
}
