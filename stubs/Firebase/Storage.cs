// Stand-in for Firebase Cloud Storage (Firebase.Storage). Plain: one in-memory bucket per gs:// name for this run.
// Uploads keep the bytes and metadata; a download URL is a file:// URL of a copy written under
// Application.temporaryCachePath/firebase-storage, which UnityWebRequest reads like any URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Storage
{
    public class StorageException : Exception
    {
        public const int ErrorObjectNotFound = -13010;
        public const int ErrorNotAuthenticated = -13020;
        public const int ErrorUnknown = -13000;
        public StorageException(int code, string message) : base(message) { ErrorCode = code; }
        public int ErrorCode { get; }
        public int HttpResultCode => ErrorCode == ErrorObjectNotFound ? 404 : ErrorCode == ErrorNotAuthenticated ? 401 : 500;
        public bool IsRecoverableException => false;
    }

    public sealed class MetadataChange
    {
        public string ContentType { get; set; }
        public string CacheControl { get; set; }
        public string ContentDisposition { get; set; }
        public string ContentEncoding { get; set; }
        public string ContentLanguage { get; set; }
        public IDictionary<string, string> CustomMetadata { get; set; }
    }

    public sealed class StorageMetadata
    {
        public string Bucket { get; internal set; }
        public string Path { get; internal set; }
        public string Name { get; internal set; }
        public long SizeBytes { get; internal set; }
        public string ContentType { get; internal set; }
        public DateTime CreationTimeMillis { get; internal set; }
        public DateTime UpdatedTimeMillis { get; internal set; }
        public StorageReference Reference { get; internal set; }
        public IDictionary<string, string> CustomMetadata { get; internal set; } = new Dictionary<string, string>();
    }

    public interface IProgress<T> { void Report(T value); }

    public sealed class FirebaseStorage
    {
        static readonly Dictionary<string, FirebaseStorage> s_Instances = new Dictionary<string, FirebaseStorage>();
        static readonly object s_Lock = new object();

        internal readonly Dictionary<string, (byte[] bytes, StorageMetadata meta)> m_Objects = new Dictionary<string, (byte[], StorageMetadata)>();
        internal readonly string m_Bucket;

        FirebaseStorage(string bucket) { m_Bucket = bucket; }

        public FirebaseApp App => FirebaseApp.DefaultInstance;

        public static FirebaseStorage DefaultInstance
        {
            get
            {
                FirebaseApp.HookReset();
                return GetInstance(FirebaseApp.DefaultInstance.Options.StorageBucket ?? "default-bucket");
            }
        }

        public static FirebaseStorage GetInstance(string url) => GetInstance(FirebaseApp.DefaultInstance, url);
        public static FirebaseStorage GetInstance(FirebaseApp app, string url = null)
        {
            FirebaseApp.HookReset();
            string bucket = BucketOf(url ?? app.Options.StorageBucket ?? "default-bucket");
            lock (s_Lock)
            {
                if (!s_Instances.TryGetValue(bucket, out FirebaseStorage s)) s_Instances[bucket] = s = new FirebaseStorage(bucket);
                return s;
            }
        }

        internal static void ResetAll() { lock (s_Lock) s_Instances.Clear(); }

        static string BucketOf(string url)
        {
            string s = url.Trim();
            if (s.StartsWith("gs://", StringComparison.OrdinalIgnoreCase)) s = s.Substring(5);
            int slash = s.IndexOf('/');
            return slash < 0 ? s : s.Substring(0, slash);
        }

        public StorageReference RootReference => new StorageReference(this, "");
        public StorageReference GetReference(string path) => new StorageReference(this, StorageReference.Clean(path));

        public StorageReference GetReferenceFromUrl(string fullUrl)
        {
            string s = fullUrl.Trim();
            if (!s.StartsWith("gs://", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("The storage Uri must start with gs://", nameof(fullUrl));
            s = s.Substring(5);
            int slash = s.IndexOf('/');
            string bucket = slash < 0 ? s : s.Substring(0, slash);
            FirebaseStorage st = bucket == m_Bucket ? this : GetInstance("gs://" + bucket);
            return new StorageReference(st, slash < 0 ? "" : StorageReference.Clean(s.Substring(slash + 1)));
        }
    }

    public sealed class StorageReference
    {
        readonly FirebaseStorage m_Storage;

        internal StorageReference(FirebaseStorage storage, string path) { m_Storage = storage; Path = path; }

        internal static string Clean(string p) => string.Join("/", (p ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));

        public string Path { get; }
        public string Bucket => m_Storage.m_Bucket;
        public string Name => Path.Contains('/') ? Path.Substring(Path.LastIndexOf('/') + 1) : Path;
        public FirebaseStorage Storage => m_Storage;
        public StorageReference Root => new StorageReference(m_Storage, "");
        public StorageReference Parent => Path.Length == 0 ? null : new StorageReference(m_Storage, Path.Contains('/') ? Path.Substring(0, Path.LastIndexOf('/')) : "");

        public StorageReference Child(string pathString) => new StorageReference(m_Storage, Clean(Path + "/" + pathString));

        /// <summary>
        /// The progress handler, cancellation token and session URI are ignored in this stub,
        /// whereas Firebase reports upload progress, honours cancellation and can resume an earlier
        /// upload session.
        /// </summary>
        public Task<StorageMetadata> PutBytesAsync(byte[] bytes, MetadataChange customMetadata = null, IProgress<UploadState> progressHandler = null,
                                                   CancellationToken cancelToken = default, Uri previousSessionUri = null)
        {
            byte[] copy = (byte[])bytes.Clone();
            return Tasks.Run(() => Put(copy, customMetadata));
        }

        public Task<StorageMetadata> PutFileAsync(string filePath, MetadataChange customMetadata = null, IProgress<UploadState> progressHandler = null,
                                                  CancellationToken cancelToken = default, Uri previousSessionUri = null)
        {
            string local = filePath.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(filePath).LocalPath : filePath;
            return Tasks.Run(() =>
            {
                if (!File.Exists(local)) throw new StorageException(StorageException.ErrorUnknown, "File not found: " + local);
                return Put(File.ReadAllBytes(local), customMetadata);
            });
        }

        StorageMetadata Put(byte[] bytes, MetadataChange change)
        {
            if (Path.Length == 0) throw new StorageException(StorageException.ErrorUnknown, "Cannot upload to the root of a bucket.");
            var meta = new StorageMetadata
            {
                Bucket = Bucket, Path = Path, Name = Name, SizeBytes = bytes.Length, Reference = this,
                ContentType = change?.ContentType ?? "application/octet-stream",
                CreationTimeMillis = DateTime.UtcNow, UpdatedTimeMillis = DateTime.UtcNow,
            };
            if (change?.CustomMetadata != null) foreach (var kv in change.CustomMetadata) meta.CustomMetadata[kv.Key] = kv.Value;
            lock (m_Storage.m_Objects) m_Storage.m_Objects[Path] = (bytes, meta);
            return meta;
        }

        (byte[] bytes, StorageMetadata meta) Get()
        {
            lock (m_Storage.m_Objects)
            {
                if (!m_Storage.m_Objects.TryGetValue(Path, out var o))
                    throw new StorageException(StorageException.ErrorObjectNotFound, "Object does not exist at location: gs://" + Bucket + "/" + Path);
                return o;
            }
        }

        /// <summary>
        /// The progress handler and cancellation token are ignored here too, unlike Firebase, which
        /// reports download progress and can cancel the transfer.
        /// </summary>
        public Task<byte[]> GetBytesAsync(long maxDownloadSizeBytes, IProgress<DownloadState> progressHandler = null, CancellationToken cancelToken = default)
        {
            return Tasks.Run(() =>
            {
                byte[] b = Get().bytes;
                if (b.Length > maxDownloadSizeBytes) throw new StorageException(StorageException.ErrorUnknown, "The maximum allowed buffer size was exceeded.");
                return (byte[])b.Clone();
            });
        }

        public Task GetFileAsync(string destinationFilePath, IProgress<DownloadState> progressHandler = null, CancellationToken cancelToken = default)
        {
            string local = destinationFilePath.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(destinationFilePath).LocalPath : destinationFilePath;
            return Tasks.Run(() => File.WriteAllBytes(local, Get().bytes));
        }

        public Task<StorageMetadata> GetMetadataAsync() => Tasks.Run(() => Get().meta);

        /// <summary>A file:// URL of a copy of the object, so that a web request can download it.</summary>
        public Task<Uri> GetDownloadUrlAsync()
        {
            // Firebase returns an https download URL served from the cloud, whereas this URL names
            // a local file under the temporary cache, so it only works on this machine.
            string cache = UnityEngine.Application.temporaryCachePath;
            return Tasks.Run(() =>
            {
                byte[] b = Get().bytes;
                string file = System.IO.Path.Combine(cache, "firebase-storage", Bucket, Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                File.WriteAllBytes(file, b);
                return new Uri(file);
            });
        }

        public Task DeleteAsync()
        {
            return Tasks.Run(() =>
            {
                lock (m_Storage.m_Objects)
                    if (!m_Storage.m_Objects.Remove(Path))
                        throw new StorageException(StorageException.ErrorObjectNotFound, "Object does not exist at location: gs://" + Bucket + "/" + Path);
            });
        }

        public override string ToString() => "gs://" + Bucket + "/" + Path;
    }

    public sealed class UploadState { public long BytesTransferred { get; internal set; } public long TotalByteCount { get; internal set; } }
    public sealed class DownloadState { public long BytesTransferred { get; internal set; } public long TotalByteCount { get; internal set; } }
}
