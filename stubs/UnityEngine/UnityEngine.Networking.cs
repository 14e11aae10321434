// Stand-in for UnityWebRequest (UnityEngine.Networking). Plain: there is no network; only local files
// ("file://" addresses) can be fetched, and an audio clip fetched so has no samples (no audio is decoded).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip m_Clip;
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_Clip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public string url { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Reads a local file at once; anything else fails as unreachable.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = null;
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile) path = uri.LocalPath;
            if (path == null) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else
            {
                result = Result.Success;
                if (downloadHandler is DownloadHandlerAudioClip a) a.m_Clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerAudioClip() };
    }
}
