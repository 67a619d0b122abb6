// Stand-in for Unity's UnityEngine.Networking handlers: DownloadHandler(Buffer/File/Texture), UploadHandler(Raw),
// CertificateHandler and UnityWebRequestTexture. Download handlers receive the body on the transfer task and finish
// (texture decode) on the main thread.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler : IDisposable
    {
        internal sealed class WriteException : Exception { public WriteException(Exception inner) : base(inner.Message, inner) { } }

        internal readonly object m_Lock = new object();
        internal volatile bool m_Done;
        string m_ContentType;
        MemoryStream m_Stream;
        byte[] m_Data;

        internal DownloadHandler() { }

        public bool isDone => m_Done;
        public string error { get; internal set; }
        public byte[] data => GetData();
        public string text => GetText();

        internal virtual void BeginReceive(string contentType, long length)
        {
            lock (m_Lock) { m_ContentType = contentType; m_Data = null; m_Stream = new MemoryStream(length > 0 && length < int.MaxValue ? (int)length : 0); }
        }
        internal virtual void ReceiveData(byte[] buffer, int count) { lock (m_Lock) m_Stream?.Write(buffer, 0, count); }
        internal virtual void EndReceive(bool aborted)
        {
            lock (m_Lock) { if (m_Stream != null) m_Data = m_Stream.ToArray(); m_Stream = null; }
        }
        // Main thread, after a successful transfer; returns an error text when the data cannot be processed.
        internal virtual string CompleteContent() => null;

        internal virtual byte[] GetData() { lock (m_Lock) return m_Data ?? m_Stream?.ToArray(); }
        internal virtual string GetText()
        {
            byte[] d = GetData();
            return d != null && d.Length > 0 ? TextEncoding().GetString(d, 0, d.Length) : "";
        }
        Encoding TextEncoding()
        {
            string ct = m_ContentType;
            int i = ct == null ? -1 : ct.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                string cs = ct.Substring(i + 8).Split(';')[0].Trim().Trim('"', '\'');
                try { return Encoding.GetEncoding(cs); } catch (ArgumentException) { }
            }
            return Encoding.UTF8;
        }

        internal virtual void OnDispose() { }
        public void Dispose() => OnDispose();
    }

    public sealed partial class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
    }

    public sealed partial class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_Path;
        FileStream m_File;
        public bool removeFileOnAbort { get; set; }

        public DownloadHandlerFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path), "Path is empty");
            m_Path = path;
        }

        internal override void BeginReceive(string contentType, long length)
        {
            lock (m_Lock)
            {
                try { m_File = new FileStream(m_Path, FileMode.Create, FileAccess.Write, FileShare.Read); }
                catch (Exception e) { throw new WriteException(e); }
            }
        }
        internal override void ReceiveData(byte[] buffer, int count)
        {
            lock (m_Lock)
            {
                try { m_File?.Write(buffer, 0, count); }
                catch (Exception e) { throw new WriteException(e); }
            }
        }
        internal override void EndReceive(bool aborted)
        {
            lock (m_Lock)
            {
                m_File?.Dispose();
                m_File = null;
                if (aborted && removeFileOnAbort) try { File.Delete(m_Path); } catch (Exception) { }
            }
        }
        internal override byte[] GetData() => throw new NotSupportedException("Raw data access is not supported");
        internal override string GetText() => throw new NotSupportedException("String access is not supported");
        internal override void OnDispose() { lock (m_Lock) { m_File?.Dispose(); m_File = null; } }
    }

    public sealed partial class DownloadHandlerTexture : DownloadHandler
    {
        readonly bool m_Readable;
        Texture2D m_Texture;

        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { m_Readable = readable; }

        public Texture2D texture => m_Texture;

        internal override string CompleteContent()
        {
            byte[] d = GetData();
            var tex = new Texture2D(2, 2);
            if (d == null || d.Length == 0 || !tex.LoadImage(d, !m_Readable)) return "Failed to decode texture";
            m_Texture = tex;
            return null;
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (www == null) throw new NullReferenceException("Cannot get content from a null UnityWebRequest object");
            if (!www.isDone) throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            if (www.result == UnityWebRequest.Result.ProtocolError) throw new InvalidOperationException(www.error);
            return ((DownloadHandlerTexture)www.downloadHandler).texture;
        }
    }

    public partial class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        internal UploadHandler() { }
        public byte[] data => m_Data;
        public string contentType { get; set; } = "application/octet-stream";
        public void Dispose() { }
    }

    public sealed partial class UploadHandlerRaw : UploadHandler
    {
        /// <summary>
        /// The stub keeps a reference to the caller's array, and the body is read from it only when
        /// the request is sent, so later changes to the array reach the request; Unity copies the
        /// bytes into native memory when the handler is created.
        /// </summary>
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public partial class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool ValidateCertificateNative(byte[] certificateData) => ValidateCertificate(certificateData);
        public void Dispose() { }
    }

    public static partial class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerTexture(true) };
    }
}
