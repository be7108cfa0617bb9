// Stand-in for UnityEngine.Networking (UnityWebRequest and its handlers) and for the Addressables package.
// A web request is handed to the game-server stand-in in process (no network); with no server registered it
// fails as offline. Addressables resolve an address as a file under the game's src/ folder and load it as a Sprite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameServerStub;

namespace UnityEngine.Networking
{
    public class WWWForm
    {
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        public void AddField(string fieldName, string value) => fields[fieldName] = value;

        internal string Encode()
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, string> f in fields) parts.Add(Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value));
            return string.Join("&", parts);
        }
    }

    public abstract class UploadHandler : IDisposable
    {
        internal byte[] payload;

        public void Dispose()
        {
        }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            payload = data;
        }
    }

    public class DownloadHandler : IDisposable
    {
        public string text { get; internal set; } = "";

        public void Dispose()
        {
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url;
        public string method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            return new UnityWebRequest(uri, "POST")
            {
                downloadHandler = new DownloadHandlerBuffer(),
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(formData?.Encode() ?? ""))
            };
        }

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>
        /// The request finishes inside this call, with no network and no frame delay, so the
        /// returned operation is already done and result, responseCode and the download text are
        /// set before it returns; in Unity the request runs asynchronously and stays InProgress
        /// until a later frame.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation();
            GameServer server = GameServer.Current;
            if (server == null)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                string body = uploadHandler?.payload != null ? Encoding.UTF8.GetString(uploadHandler.payload) : null;
                WebResponse response = server.Handle(method, url, headers, body);
                responseCode = response.code;
                if (downloadHandler != null) downloadHandler.text = response.text ?? "";
                if (response.code >= 200 && response.code < 300)
                {
                    result = Result.Success;
                }
                else
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/1.1 {response.code} {StatusText(response.code)}";
                }
            }
            op.isDone = true;
            return op;
        }

        private static string StatusText(long code)
        {
            switch (code)
            {
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 409: return "Conflict";
                default: return "Error";
            }
        }

        /// <summary>
        /// Empty here, unlike Unity, where disposing the request frees its native resources and by
        /// default its handlers too.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class AsyncOp<T>
    {
        internal T result;
        internal AsyncOperationStatus status;
        internal bool released;
    }

    public struct AsyncOperationHandle<T>
    {
        internal AsyncOp<T> op;

        public T Result => op != null ? op.result : default;
        public AsyncOperationStatus Status => op != null ? op.status : AsyncOperationStatus.None;
        public bool IsValid() => op != null && !op.released;

        // The operations complete at once: a callback added to a done operation runs straight away
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add => value?.Invoke(this);
            remove { }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;
    using UnityEngine.ResourceManagement.ResourceLocations;

    public static class Addressables
    {
        // The folder that addresses resolve under: the game's src/ folder
        public static string rootPath = FindRoot();

        private sealed class FileLocation : IResourceLocation
        {
            public string InternalId { get; set; }
            public string PrimaryKey { get; set; }
        }

        private static string FindRoot()
        {
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                string candidate = Path.Combine(d.FullName, "src");
                if (Directory.Exists(Path.Combine(candidate, "Assets"))) return candidate;
            }
            return Path.Combine(Directory.GetCurrentDirectory(), "src");
        }

        private static string Resolve(string address) => Path.Combine(rootPath, address.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// Only a string key that names an existing file gives a location; any other key, such as a
        /// label or a missing file, gives a succeeded handle with an empty list rather than a
        /// catalog lookup.
        /// </summary>
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key)
        {
            List<IResourceLocation> locations = new List<IResourceLocation>();
            string address = key as string;
            if (address != null && File.Exists(Resolve(address))) locations.Add(new FileLocation { InternalId = Resolve(address), PrimaryKey = address });
            return new AsyncOperationHandle<IList<IResourceLocation>>
            {
                op = new AsyncOp<IList<IResourceLocation>> { result = locations, status = AsyncOperationStatus.Succeeded }
            };
        }

        /// <summary>
        /// Only Sprite loads in this stub: any other type, a non-string key or a missing file gives
        /// a Failed handle with a default Result, whereas Addressables loads any asset type from
        /// its catalog.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string address = key as string;
            AsyncOp<T> op = new AsyncOp<T> { status = AsyncOperationStatus.Failed };
            if (address != null && File.Exists(Resolve(address)) && typeof(T) == typeof(Sprite))
            {
                op.result = (T)(object)new Sprite { name = Path.GetFileNameWithoutExtension(address) };
                op.status = AsyncOperationStatus.Succeeded;
            }
            return new AsyncOperationHandle<T> { op = op };
        }

        /// <summary>
        /// Only marks the handle so IsValid turns false; nothing is counted down or unloaded,
        /// unlike Addressables, which decrements a reference count and unloads the asset at zero.
        /// </summary>
        public static void Release<T>(AsyncOperationHandle<T> handle)
        {
            if (handle.op != null) handle.op.released = true;
        }
    }
}
