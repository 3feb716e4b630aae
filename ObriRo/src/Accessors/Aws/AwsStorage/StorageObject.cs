/*
 * Immutable description of one storage entry, built only through the factory methods. Files carry
 * a size, a date and a random-access flag. Directories carry just a key, with Size set to
 * long.MinValue and LastModified set to DateTime.MinValue.
 */
using System;

namespace ObriRo.Accessors.Aws.AwsStorage
{
    public class StorageObject
    {
        public string Key { get;  }
        public long Size { get; }
        public DateTime LastModified { get; }
        public StorageObjectKind Kind { get; }
        public bool IsRandomAccess { get; }

        private StorageObject(string key) : this(key, long.MinValue, DateTime.MinValue, StorageObjectKind.Directory)
        {
        }

        private StorageObject(string key, long size, DateTime lastModified, StorageObjectKind kind,
            bool isRandomAccess = false)
        {
            Key = key;
            Size = size;
            LastModified = lastModified;
            Kind = kind;
            IsRandomAccess = isRandomAccess;
        }

        public static StorageObject CreateAsRandomAccessFile(string key, long size, DateTime lastModified) =>
            new StorageObject(key, size, lastModified, StorageObjectKind.File, true);

        public static StorageObject CreateAsFile(string key, long size, DateTime lastModified) =>
            new StorageObject(key, size, lastModified, StorageObjectKind.File);

        public static StorageObject CreateAsDirectory(string key) => new StorageObject(key);

        /// <summary>
        /// Returns this same instance, not a new object. Every property is get-only, so no holder
        /// of the shared reference can change it.
        /// </summary>
        public StorageObject Copy() => this; 

        public override string ToString()
        {
            // Anything that is not a File prints only its key, so directories never show their
            // placeholder size and date.
            if (!Kind.Equals(StorageObjectKind.File))
            {
                return "Key = " + Key;
            }

            return $"Key = {Key}, Size = {Size}, LastModified = {LastModified}, IsRandomAccess = {IsRandomAccess}";
        }
    }
}
