namespace ObriRo.Accessors.Aws.AwsStorage
{
    /// <summary>
    /// Deletes objects under a relative path within the named storage.
    /// </summary>
    internal interface IAwsStorageProxy
    {
        bool DeleteStorageObjects(string storageName, string relativePathInStorage);
    }

    public enum StorageObjectKind
    {
        File,
        Directory,
    }
}
