/*
 * Declares the bucket-folder delete contract and the two kinds a StorageObject can have.
 */
namespace ObriRo.Accessors.Aws.AwsStorage
{
    public interface IAwsStorageProxy
    {
        bool DeleteStorageObjects(string storageName, string relativePathInStorage);
    }

    public enum StorageObjectKind
    {
        File,
        Directory,
    }
}
